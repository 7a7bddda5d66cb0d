// Stands in for Outlook's add-in loading (COM add-in registration and IDTExtensibility2): the joining of the
// add-in to the Outlook stand-in, usable by the program and by tests without its windows.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace OutlookStandIn
{
    public static class Host
    {
        public const string AddinProgId = "Vellevio.AddinModule";

        /// <summary>Writes the API address where the add-in reads it (HKCU\Software\KrypteretMail, URL), as its installer does.</summary>
        public static void WriteApiUrl(string url)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\KrypteretMail")) key.SetValue("URL", url);
        }

        /// <summary>The class of the assembly whose [ProgId] is "Vellevio.AddinModule".</summary>
        public static Type FindAddinType(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.FirstOrDefault(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                .Cast<ProgIdAttribute>().Any(p => p.Value == AddinProgId));
        }

        /// <summary>Loads the add-in assembly, creates its module and connects it to app (HostApplication set,
        /// events hooked, OnInitialize raised). Then the host opens its explorer and calls StartupComplete().
        /// Call it on the UI thread (the thread with the WinForms synchronization context), if there is one.</summary>
        public static ADXAddinModule Load(string addinPath, ApplicationClass app)
        {
            var path = Path.GetFullPath(addinPath);
            var dir = Path.GetDirectoryName(path);
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var file = Path.Combine(dir, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            var type = FindAddinType(Assembly.LoadFrom(path))
                ?? throw new InvalidOperationException("No class with [ProgId(\"" + AddinProgId + "\")] in " + path);
            var module = (ADXAddinModule)Activator.CreateInstance(type);
            app.RegisterAddIn(type.Assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)
                .Cast<AssemblyTitleAttribute>().Select(a => a.Title).FirstOrDefault() ?? AddinProgId);
            module.ConnectHost(app);
            return module;
        }

        /// <summary>Outlook closes: Quit is raised, then the add-in's AddinBeginShutdown.</summary>
        public static void Shutdown(ADXAddinModule module, ApplicationClass app)
        {
            ((_Application)app).Quit();
            module.BeginShutdown();
        }

        static SynchronizationContext ui;
        static int uiThread = -1;

        internal static void SetUiThread()
        {
            if (SynchronizationContext.Current == null) SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            ui = SynchronizationContext.Current;
            uiThread = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>Runs a on the UI thread (Outlook's events can be raised on any thread).</summary>
        internal static void Ui(Action a)
        {
            if (ui == null || Thread.CurrentThread.ManagedThreadId == uiThread) a();
            else ui.Send(_ => a(), null);
        }
    }
}
