// Stands in for Outlook.exe: starts the Outlook model stand-in for a profile, loads the add-in by path, and
// shows an explorer window; mails open in inspector windows.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using Application = System.Windows.Forms.Application;

namespace OutlookStandIn
{
    static class Program
    {
        const string Usage = "OutlookStandIn --profile DIR --account EMAIL [--name NAME] [--maildrop DIR] --addin PATH/Vellevio.dll [--api-url URL]";

        [STAThread]
        static int Main(string[] args)
        {
            string profile = null, account = null, name = null, maildrop = null, addin = null, apiUrl = null;
            for (int i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value after " + args[i]);
                switch (args[i])
                {
                    case "--profile": profile = Next(); break;
                    case "--account": account = Next(); break;
                    case "--name": name = Next(); break;
                    case "--maildrop": maildrop = Next(); break;
                    case "--addin": addin = Next(); break;
                    case "--api-url": apiUrl = Next(); break;
                    default: Console.Error.WriteLine(Usage); return args[i] == "--help" ? 0 : 2;
                }
            }
            if (profile == null || account == null || addin == null) { Console.Error.WriteLine(Usage); return 2; }
            name = name ?? account.Split('@')[0];
            maildrop = maildrop ?? Path.Combine(profile, "maildrop");
            Directory.CreateDirectory(profile);
            Directory.CreateDirectory(maildrop);

            // An exception thrown by add-in code in a window's event is logged, not shown in a dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Console.Error.WriteLine("Unhandled exception on the UI thread: " + e.Exception);
            Application.EnableVisualStyles();
            Application.AddMessageFilter(new HostWindow.InputActivation());
            Host.SetUiThread();

            if (apiUrl != null) Host.WriteApiUrl(apiUrl);
            var app = ApplicationClass.Start(profile, account, name, maildrop);
            ADXAddinModule module = null;
            // Windows are made before the add-in sees the explorer or inspector, so its regions can be placed in them.
            app.NewExplorer += e => Host.Ui(() => new ExplorerWindow(app, (ExplorerClass)e, module));
            app.NewInspector += i => Host.Ui(() => { if (HostWindow.Of(i) == null) new InspectorWindow(app, (InspectorClass)i, module).Show(); });
            module = Host.Load(addin, app);
            module.PlaceRegion = HostWindow.Place;
            // After the add-in's handlers: its InspectorClose still finds the window's regions.
            app.InspectorClose += i => Host.Ui(() => (HostWindow.Of(i) as InspectorWindow)?.CloseFromModel());

            app.OpenExplorer();
            var main = HostWindow.Open.OfType<ExplorerWindow>().First();
            main.Shown += (s, e) => module.StartupComplete();
            main.FormClosing += (s, e) =>
            {
                Host.Shutdown(module, app);
                foreach (var w in HostWindow.Open.OfType<InspectorWindow>().ToList()) w.Close();
            };
            Application.Run(main);
            try { module.Dispose(); } catch (System.Exception ex) { Console.Error.WriteLine("Add-in dispose threw: " + ex); }
            Environment.Exit(0);  // as Outlook's process ends, whatever threads the add-in left
            return 0;
        }
    }
}
