// Stands in for the Vellevio API server that the add-in talks to (src/VellevioAPI.cs, VellevioUser.cs,
// ExtendedMailItem.cs, StatusInfoForm.cs). HttpListener on 127.0.0.1 (and localhost) under /api/.
// Users, delivery options and accepting domains come from <data>/data.json (read once at start).
// Sign-in is a plain stand-in: passcodes are printed to the console. Uploaded messages, their parts
// and status events are kept in memory only: restarting the stand-in loses them (notification mails
// already in the mail drop then point at messages it no longer knows).
using System;
using System.Collections.Generic;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VellevioApiStandIn
{
    /// <summary>
    /// Serves a JSON API over HttpListener. Start accepts requests on a background thread, and
    /// Handle runs each request on the thread pool and routes it by method and path. Handle turns
    /// an ApiError into its status and any other exception into 500. Login issues a challenge and a
    /// six-digit passcode; Validate accepts each challenge once and returns HMAC-signed access and
    /// refresh JWTs, and an expired access token answers 488. A sender creates a message and adds
    /// multipart parts; Send then gives each recipient a token and a key and tries its queues in
    /// order until one succeeds. Recipients read messages and parts by those tokens.
    /// </summary>
    public class User { public string Email, Password, DisplayName, Token; }
    public class DeliveryOption { public string Title, Queues; }

    public class StoredRecipient
    {
        public string Email { get; internal set; }
        public string DisplayName { get; internal set; }
        public int Type { get; internal set; }           // 1 To, 2 Cc, 3 Bcc
        public string MessageToken { get; internal set; } // set by /v1/inbound/send
        public string Key { get; internal set; }
        public bool Delivered { get; internal set; }
    }

    public class StoredPart
    {
        public int Id { get; internal set; }
        public string Token { get; internal set; }
        public int Type { get; internal set; }            // 1 body, 2 file
        public string FileName { get; internal set; }
        public string Cid { get; internal set; }
        public string ContentType { get; internal set; }
        public byte[] Data { get; internal set; }
    }

    public class StatusEvent
    {
        public int MessageId { get; internal set; }
        public string Recipient { get; internal set; }
        public string EventName { get; internal set; }
        public DateTime Created { get; internal set; }
        public string Description { get; internal set; }
        internal long Seq;
    }

    public class StoredMessage
    {
        public int Id { get; internal set; }
        public string Token { get; internal set; }        // the inbound token
        public string Sender { get; internal set; }
        public string SenderName { get; internal set; }
        public string Subject { get; internal set; }
        public int AnnouncedAttachments { get; internal set; }
        public DateTime Created { get; internal set; }
        public string Queues { get; internal set; }
        public bool Sent { get; internal set; }
        public string Status { get; internal set; }       // created, sent, partial, failed
        internal List<StoredRecipient> recipients = new List<StoredRecipient>();
        internal List<StoredPart> parts = new List<StoredPart>();
        public IReadOnlyList<StoredRecipient> Recipients => recipients;
        public IReadOnlyList<StoredPart> Parts => parts;
    }

    class ApiError : Exception { public int Status; public ApiError(int s, string m) : base(m) { Status = s; } }

    public class ApiServer
    {
        readonly int port, lifetime;
        readonly string mailDrop;
        readonly List<User> users;
        readonly List<DeliveryOption> delivery;
        readonly List<string> domains;
        readonly object sync = new object();
        readonly Dictionary<int, StoredMessage> messages = new Dictionary<int, StoredMessage>();
        readonly List<StatusEvent> events = new List<StatusEvent>();
        readonly Dictionary<string, Tuple<string, string>> challenges = new Dictionary<string, Tuple<string, string>>();
        readonly Dictionary<string, string> lastPasscode = new Dictionary<string, string>();
        readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
        readonly SymmetricSecurityKey key;
        readonly JwtSecurityTokenHandler jwt = new JwtSecurityTokenHandler();
        HttpListener listener;
        int nextMessageId, nextPartId;
        long nextSeq;

        public ApiServer(int port, string dataDir, string mailDropDir, int jwtLifetimeSeconds)
        {
            this.port = port; mailDrop = mailDropDir; lifetime = jwtLifetimeSeconds;
            var data = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "data.json")));
            users = data["users"]?.ToObject<List<User>>() ?? new List<User>();
            delivery = data["delivery"]?.ToObject<List<DeliveryOption>>() ?? new List<DeliveryOption>();
            domains = (data["acceptingDomains"]?.ToObject<List<string>>() ?? new List<string>()).Select(d => d.ToLowerInvariant()).ToList();
            key = new SymmetricSecurityKey(Bytes(32));
        }

        public string Url => "http://127.0.0.1:" + port + "/api";
        public IReadOnlyList<User> Users => users;
        public IReadOnlyList<StoredMessage> Messages { get { lock (sync) return messages.Values.OrderBy(m => m.Id).ToList(); } }
        public IReadOnlyList<StatusEvent> Events { get { lock (sync) return events.ToList(); } }
        public string LastPasscode(string email) { lock (sync) return lastPasscode.TryGetValue(email.ToLowerInvariant(), out var p) ? p : null; }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/");
            listener.Prefixes.Add("http://localhost:" + port + "/api/");
            listener.Start();
            var l = listener;
            new Thread(() =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext c;
                    try { c = l.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(c));
                }
            }) { IsBackground = true, Name = "VellevioApiStandIn" }.Start();
        }

        public void Stop() { try { listener?.Stop(); listener?.Close(); } catch { } listener = null; }

        void Handle(HttpListenerContext c)
        {
            var q = c.Request;
            string path = q.Url.AbsolutePath.TrimEnd('/');
            if (path.StartsWith("/api", StringComparison.OrdinalIgnoreCase)) path = path.Substring(4);
            int status = 200; object result = null; string contentType = "application/json; charset=utf-8", error = null;
            try { result = Route(q.HttpMethod.ToUpperInvariant() + " " + path.ToLowerInvariant(), q, ref contentType); }
            catch (ApiError e) { status = e.Status; error = e.Message; }
            catch (Exception e) { status = 500; error = e.Message; }
            if (error != null)
            {
                result = new { success = false, error = true, message = error };
                Console.Error.WriteLine("API stand-in: " + q.HttpMethod + " " + q.Url.AbsolutePath + " -> " + status + " " + error);
            }
            var bytes = result as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
            try
            {
                c.Response.StatusCode = status;
                // Mono's HttpListener drops an idle kept-alive connection after 15 s, just when the add-in's 15-s
                // upload timer reuses it (a failed request); a connection per request avoids that race.
                c.Response.KeepAlive = false;
                if (status == 488) c.Response.StatusDescription = "Session Expired";
                c.Response.ContentType = contentType;
                c.Response.ContentLength64 = bytes.Length;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
            catch { }
        }

        object Route(string route, HttpListenerRequest q, ref string contentType)
        {
            string H(string name) => q.Headers[name];
            switch (route)
            {
                case "POST /v1/user/login": return Login(H("x-username"), H("x-password"));
                case "POST /v1/otp/validate": return Validate(H("x-challenge"), H("x-passcode"));
                case "POST /v1/user/tlogin":
                    {
                        var u = FindUser(H("x-username"));
                        if (u == null || u.Password != H("x-password") || u.Token != H("x-token")) throw new ApiError(401, "invalid credentials");
                        return Pair(u);
                    }
                case "GET /v1/jwt/refresh": return Pair(CheckJwt(H("x-refresh-token"), "refresh", 401));
                case "GET /v1/customer/deliveryoptions":
                    Auth(q);
                    return new { success = true, delivery = delivery.Select(d => new { title = d.Title, queues = d.Queues }) };
                case "GET /v1/user/deliveryoptions":
                    Auth(q);
                    return new { success = true, delivery = (H("x-emails") ?? "").Split(',').Select(e => e.Trim()).Where(e => e.Length > 0).Select(e => new { email = e, accepts = Accepts(e) }).ToList() };
                case "POST /v1/inbound": return InboundCreate(Auth(q), q);
                case "POST /v1/inboundattachment": return AttachmentCreate(Auth(q), q);
                case "GET /v1/inbound/send": return Send(Auth(q), H("x-message-id"), H("x-message-queues"));
                case "GET /v1/outbound/status": return Status(Auth(q), H("x-imtoken"));
                case "GET /v1/outbound2": return Outbound(Auth(q), H("x-omtoken"));
                case "GET /v1/outbound/attachment2":
                    {
                        var u = Auth(q);
                        lock (sync)
                        {
                            var (m, r) = ForRecipient(u, H("x-omtoken"));
                            if (H("x-imkey") != r.Key) throw new ApiError(403, "wrong key");
                            var p = m.parts.FirstOrDefault(x => x.Token == H("x-oatoken")) ?? throw new ApiError(404, "no such attachment");
                            contentType = p.ContentType ?? "application/octet-stream";
                            return p.Data;
                        }
                    }
            }
            throw new ApiError(404, "no such endpoint: " + route);
        }

        // ---- sign-in and tokens ----

        User FindUser(string email) => email == null ? null : users.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

        bool Accepts(string email)
        {
            int at = email.LastIndexOf('@');
            return FindUser(email) != null || (at > 0 && domains.Contains(email.Substring(at + 1).ToLowerInvariant()));
        }

        object Login(string email, string password)
        {
            var u = FindUser(email);
            if (u == null || u.Password != password) throw new ApiError(401, "wrong user or password");
            string challenge = Hex(16), passcode = (BitConverter.ToUInt32(Bytes(4), 0) % 1000000).ToString("D6");
            lock (sync) { challenges[challenge] = Tuple.Create(u.Email, passcode); lastPasscode[u.Email.ToLowerInvariant()] = passcode; }
            Console.WriteLine("Passcode for " + u.Email + ": " + passcode);
            return new { success = true, challenge };
        }

        object Validate(string challenge, string passcode)
        {
            Tuple<string, string> ch;
            lock (sync)
            {
                if (challenge == null || !challenges.TryGetValue(challenge, out ch) || ch.Item2 != (passcode ?? "").Trim()) throw new ApiError(401, "wrong passcode");
                challenges.Remove(challenge);
            }
            return Pair(FindUser(ch.Item1));
        }

        object Pair(User u) => new { success = true, token = Jwt(u, "access", lifetime), refreshToken = Jwt(u, "refresh", lifetime * 10) };

        string Jwt(User u, string kind, int seconds)
        {
            var now = DateTime.UtcNow;
            var p = new JwtPayload(null, null, null, now, now.AddSeconds(seconds), now);
            p["kind"] = kind;
            p["jti"] = Hex(8);
            p["user"] = new Dictionary<string, object> { ["token"] = u.Token, ["email"] = u.Email, ["name"] = u.DisplayName };
            return jwt.WriteToken(new JwtSecurityToken(new JwtHeader(new SigningCredentials(key, SecurityAlgorithms.HmacSha256)), p));
        }

        User Auth(HttpListenerRequest q) => CheckJwt(q.Headers["x-token"], "access", 488);

        User CheckJwt(string token, string kind, int expiredStatus)
        {
            if (string.IsNullOrEmpty(token)) throw new ApiError(401, "no token");
            try
            {
                jwt.ValidateToken(token, new TokenValidationParameters
                {
                    IssuerSigningKey = key, ValidateIssuer = false, ValidateAudience = false, ClockSkew = TimeSpan.Zero
                }, out var st);
                var p = ((JwtSecurityToken)st).Payload;
                var user = p["user"] as JObject;
                var u = FindUser((string)user?["email"]);
                if ((p["kind"] as string) != kind || u == null || u.Token != (string)user["token"]) throw new ApiError(401, "invalid token");
                return u;
            }
            catch (SecurityTokenExpiredException) { throw new ApiError(expiredStatus, "token expired"); }
            catch (ApiError) { throw; }
            catch (Exception) { throw new ApiError(401, "invalid token"); }
        }

        // ---- inbound (the sender's side) ----

        object InboundCreate(User u, HttpListenerRequest q)
        {
            JObject body;
            try { body = JObject.Parse(new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd()); }
            catch (Exception) { throw new ApiError(400, "body is not JSON"); }
            JToken F(JToken o, string n) => (o as JObject)?.GetValue(n, StringComparison.OrdinalIgnoreCase);
            var m = new StoredMessage
            {
                Token = Hex(16), Sender = u.Email, SenderName = u.DisplayName, Created = DateTime.UtcNow, Status = "created",
                Subject = (string)F(body, "subject") ?? "", AnnouncedAttachments = (int?)F(body, "attachments") ?? 0
            };
            foreach (var r in F(body, "recipients") as JArray ?? new JArray())
            {
                var email = ((string)F(r, "email") ?? "").Trim();
                if (email.Length == 0) throw new ApiError(400, "recipient without email");
                m.recipients.Add(new StoredRecipient { Email = email, DisplayName = (string)F(r, "displayname") ?? "", Type = (int?)F(r, "type") ?? 1 });
            }
            if (m.recipients.Count == 0) throw new ApiError(400, "no recipients");
            lock (sync) { m.Id = ++nextMessageId; messages[m.Id] = m; }
            return new { success = true, inboundId = m.Id, inboundToken = m.Token };
        }

        StoredMessage OwnMessage(User u, string id)
        {
            if (!int.TryParse(id, out var n) || !messages.TryGetValue(n, out var m)) throw new ApiError(404, "no such message");
            if (!string.Equals(m.Sender, u.Email, StringComparison.OrdinalIgnoreCase)) throw new ApiError(403, "not your message");
            return m;
        }

        object AttachmentCreate(User u, HttpListenerRequest q)
        {
            var ms = new MemoryStream();
            q.InputStream.CopyTo(ms);
            var type = q.Headers["x-attachment-type"] == "1" ? 1 : q.Headers["x-attachment-type"] == "2" ? 2 : throw new ApiError(400, "x-attachment-type must be 1 or 2");
            var part = FilePart(q.ContentType, ms.ToArray()) ?? throw new ApiError(400, "no multipart field 'file'");
            lock (sync)
            {
                var m = OwnMessage(u, q.Headers["x-message-id"]);
                if (m.Sent) throw new ApiError(409, "message already sent");
                part.Id = ++nextPartId; part.Token = Hex(16); part.Type = type; part.Cid = q.Headers["x-cid"] ?? "";
                m.parts.Add(part);
                return new { success = true, attachmentId = part.Id };
            }
        }

        // Finds the multipart field "file"; the body is decoded as Latin-1 so that bytes survive.
        static StoredPart FilePart(string contentType, byte[] body)
        {
            var b = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (!b.Success) return null;
            var latin1 = Encoding.GetEncoding(28591);
            foreach (var sec in latin1.GetString(body).Split(new[] { "--" + b.Groups[1].Value.Trim() }, StringSplitOptions.None))
            {
                int h = sec.IndexOf("\r\n\r\n");
                if (h < 0) continue;
                var head = Encoding.UTF8.GetString(latin1.GetBytes(sec.Substring(0, h)));
                if (!Regex.IsMatch(head, "(^|[;\\s])name=\"?file\"?(;|\\s|$)", RegexOptions.IgnoreCase | RegexOptions.Multiline)) continue;
                var data = sec.Substring(h + 4);
                if (data.EndsWith("\r\n")) data = data.Substring(0, data.Length - 2);
                var fn = Regex.Match(head, "filename=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                fn = fn.Substring(Math.Max(fn.LastIndexOf('/'), fn.LastIndexOf('\\')) + 1);  // some clients send a path
                var ct = Regex.Match(head, "content-type:\\s*([^\\s;]+)", RegexOptions.IgnoreCase);
                return new StoredPart { FileName = fn, ContentType = ct.Success ? ct.Groups[1].Value : "application/octet-stream", Data = latin1.GetBytes(data) };
            }
            return null;
        }

        object Send(User u, string id, string queueHeader)
        {
            StoredMessage m;
            lock (sync)
            {
                m = OwnMessage(u, id);
                if (m.Sent) throw new ApiError(409, "message already sent");
                m.Sent = true;
                m.Queues = string.IsNullOrWhiteSpace(queueHeader) ? "notification" : queueHeader;
                foreach (var r in m.recipients) { r.MessageToken = Hex(16); r.Key = Hex(32); }
            }
            var queues = m.Queues.Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).ToList();
            foreach (var r in m.recipients)
                foreach (var queue in queues)
                {
                    AddEvent(m, r, queue + "_queued", "");
                    string error = null, done = null;
                    try
                    {
                        if (queue == "cert") error = "no certificate for " + r.Email + " (the stand-in has none)";
                        else if (queue == "notification") done = WriteNotification(m, r);
                        else error = "queue '" + queue + "' is not available in the stand-in";
                    }
                    catch (Exception e) { error = e.Message; }
                    AddEvent(m, r, queue + (error == null ? "_sent" : "_failed"), error ?? done);
                    if (error == null) { r.Delivered = true; break; }
                }
            lock (sync)
            {
                int ok = m.recipients.Count(r => r.Delivered);
                m.Status = ok == m.recipients.Count ? "sent" : ok == 0 ? "failed" : "partial";
            }
            return new { success = true };
        }

        void AddEvent(StoredMessage m, StoredRecipient r, string name, string description)
        {
            lock (sync) events.Add(new StatusEvent { MessageId = m.Id, Recipient = r.Email, EventName = name, Created = DateTime.UtcNow, Description = description, Seq = ++nextSeq });
        }

        // Writes a notification mail into the mail drop (format in stubs/CONTRACT.md, "Mail drop").
        string WriteNotification(StoredMessage m, StoredRecipient r)
        {
            if (string.IsNullOrEmpty(mailDrop)) throw new Exception("no mail-drop folder configured");
            Directory.CreateDirectory(mailDrop);
            string who = WebUtility.HtmlEncode(m.SenderName + " <" + m.Sender + ">"), subject = WebUtility.HtmlEncode(m.Subject);
            var mail = new JObject
            {
                ["from"] = m.Sender, ["fromName"] = m.SenderName,
                ["to"] = new JArray(new JObject { ["name"] = r.DisplayName, ["address"] = r.Email }),
                ["cc"] = new JArray(), ["bcc"] = new JArray(),
                ["subject"] = m.Subject,
                ["htmlBody"] = "<html><body><p>" + who + " has sent you an encrypted message: <b>" + subject + "</b>.</p>"
                    + "<p>It is waiting for you at Vellevio. Open it in Outlook with the Vellevio add-in.</p></body></html>",
                ["body"] = m.SenderName + " <" + m.Sender + "> has sent you an encrypted message: " + m.Subject
                    + ".\r\nIt is waiting for you at Vellevio. Open it in Outlook with the Vellevio add-in.\r\n",
                ["sentOn"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["headers"] = "X-Vellevio-Notification: " + m.Id + "/" + r.MessageToken + "/" + r.Key + "\r\n",
                ["attachments"] = new JArray()
            };
            string file = Path.Combine(mailDrop, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid() + ".json");
            File.WriteAllText(file + ".tmp", mail.ToString(), new UTF8Encoding(false));
            File.Move(file + ".tmp", file);
            return "notification mail to " + r.Email;
        }

        // Events grouped by recipient (in the message's order), newest first within each group.
        object Status(User u, string imToken)
        {
            lock (sync)
            {
                var m = messages.Values.FirstOrDefault(x => x.Token == imToken) ?? throw new ApiError(404, "no such message");
                if (!string.Equals(m.Sender, u.Email, StringComparison.OrdinalIgnoreCase)) throw new ApiError(403, "not your message");
                var mine = events.Where(e => e.MessageId == m.Id).ToList();
                var list = m.recipients.Select(r => r.Email).Distinct(StringComparer.OrdinalIgnoreCase)
                    .SelectMany(email => mine.Where(e => e.Recipient == email).OrderByDescending(e => e.Seq))
                    .Select(e => new { recipient = e.Recipient, event_name = e.EventName, created = e.Created.ToString("yyyy-MM-dd HH:mm:ss") + " UTC", description = e.Description, im_status = m.Status })
                    .ToList();
                return new { success = true, status = list };
            }
        }

        // ---- outbound (the recipient's side) ----

        (StoredMessage, StoredRecipient) ForRecipient(User u, string omToken)
        {
            foreach (var m in messages.Values)
                foreach (var r in m.recipients)
                    if (r.MessageToken != null && r.MessageToken == omToken)
                    {
                        if (!string.Equals(r.Email, u.Email, StringComparison.OrdinalIgnoreCase)) throw new ApiError(403, "not your message");
                        return (m, r);
                    }
            throw new ApiError(404, "no such message");
        }

        object Outbound(User u, string omToken)
        {
            lock (sync)
            {
                var (m, me) = ForRecipient(u, omToken);
                return new
                {
                    success = true,
                    outbound = new
                    {
                        id = m.Id, sender = m.Sender, sender_name = m.SenderName, subject = m.Subject,
                        recipients = m.recipients.Where(r => r.Type != 3 || r == me).Select(r => new { email = r.Email, displayname = r.DisplayName, type = r.Type }),
                        attachments = m.parts.Select(p => new { token = p.Token, type = p.Type, filename = p.FileName, cid = p.Cid })
                    }
                };
            }
        }

        byte[] Bytes(int n) { var b = new byte[n]; lock (rng) rng.GetBytes(b); return b; }
        string Hex(int n) => BitConverter.ToString(Bytes(n)).Replace("-", "").ToLowerInvariant();
    }
}
