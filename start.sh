#!/usr/bin/env bash
# Starts the API stand-in (once) and the Outlook stand-in with the add-in loaded, for one account.
# Usage: ./start.sh [EMAIL]   (default alice@alpha.test; start it again with bob@beta.test for a second window)
set -euo pipefail
cd "$(dirname "$0")"
account=${1:-alice@alpha.test}
port=${VELLEVIO_API_PORT:-18080}
run=${VELLEVIO_RUN_DIR:-/tmp/vellevio-standin}
export MONO_IOMAP=all
for project in src/Vellevio.csproj stubs/Outlook/Outlook.csproj stubs/Api/Api.csproj; do
  dotnet build -nologo -v q "$project" >/dev/null
done
mkdir -p "$run/maildrop" "$run/$account"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  tail -f /dev/null | mono stubs/Api/bin/Debug/net48/VellevioApiStandIn.exe --port "$port" \
    --data stubs/Api/data --maildrop "$run/maildrop" >"$run/api.log" 2>&1 &
  sleep 2
fi
echo "API stand-in on http://127.0.0.1:$port/api; sign-in passcodes are printed in $run/api.log"
cmd=(mono stubs/Outlook/bin/Debug/net48/OutlookStandIn.exe --profile "$run/$account/profile" --account "$account"
     --maildrop "$run/maildrop" --addin src/bin/Debug/net48/Vellevio.dll --api-url "http://127.0.0.1:$port/api")
# Each account keeps its own registry (Mono keeps HKCU under $HOME), as each Windows user has one.
export HOME="$run/$account"
if [ -n "${DISPLAY:-}" ]; then exec "${cmd[@]}"; else exec xvfb-run -a "${cmd[@]}"; fi
