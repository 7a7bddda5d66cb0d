// What the tests share: the UI thread, an Outlook stand-in with the add-in joined as the program joins it,
// the API stand-in, the registry, and the dialogs the add-in opens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using OutlookStandIn;
using Vellevio;
using VellevioApiStandIn;
using Xunit;
using Application = System.Windows.Forms.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vellevio.Tests
{
    /// <summary>One STA thread running a WinForms message loop: the UI thread of Outlook and the add-in.</summary>
    static class Ui
    {
        static readonly SynchronizationContext ctx;
        static Thread thread;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            SynchronizationContext c = null;
            var t = new Thread(() =>
            {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => Console.Error.WriteLine("UI thread: " + e.Exception);
                SynchronizationContext.SetSynchronizationContext(c = new WindowsFormsSynchronizationContext());
                ready.Set();
                Application.Run(new ApplicationContext());
            }) { IsBackground = true, Name = "UI" };
            thread = t;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            ctx = c;
        }

        /// <summary>Runs f on the UI thread later (a user's action that may open a modal dialog).</summary>
        public static Task<T> Post<T>(Func<T> f)
        {
            var done = new TaskCompletionSource<T>();
            ctx.Post(_ => { try { done.SetResult(f()); } catch (System.Exception e) { done.SetException(e); } }, null);
            return done.Task;
        }

        public static Task Post(System.Action a) => Post(() => { a(); return 0; });

        /// <summary>Runs f on the UI thread and waits for it (it must not wait for a dialog).</summary>
        public static T Run<T>(Func<T> f, int ms = 30000) => Thread.CurrentThread == thread ? f() : Wait(Post(f), ms, "UI action");
        public static void Run(System.Action a, int ms = 30000) => Run(() => { a(); return 0; }, ms);

        public static T Wait<T>(Task<T> task, int ms, string what)
        {
            if (!task.Wait(ms)) throw new TimeoutException(what + " did not finish within " + ms + " ms");
            return task.Result;
        }

        /// <summary>Polls probe (on the UI thread) until it gives a value that isn't null or false.</summary>
        public static T Until<T>(Func<T> probe, string what, int ms = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            for (;;)
            {
                var v = Run(probe);
                if (v != null && !(v is bool b && !b)) return v;
                if (DateTime.UtcNow > end) throw new TimeoutException("Waited " + ms + " ms for: " + what);
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>The modal dialogs the add-in opens (on any thread): found among the open forms, answered, closed.</summary>
    static class Dialogs
    {
        static Form[] Open()
        {
            for (;;) try { return Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { }
        }

        static bool IsMessageBox(Form f) => f.GetType().Name == "MessageBoxForm";

        public static T Wait<T>(int ms = 20000) where T : Form => Poll(() => Open().OfType<T>().FirstOrDefault(f => f.Visible), typeof(T).Name, ms);

        /// <summary>Waits for a message box, closes it and gives its text.</summary>
        public static string MessageBox(int ms = 20000)
        {
            var box = Poll(() => Open().FirstOrDefault(f => IsMessageBox(f) && f.Visible), "a message box", ms);
            var text = (string)H.Field(box, "msgbox_text");
            On(box, () => box.DialogResult = DialogResult.OK);
            return text;
        }

        /// <summary>Closes whatever dialog is open (a test's teardown).</summary>
        public static void CloseAll()
        {
            foreach (var f in Open().Where(f => f.Modal || IsMessageBox(f)))
                try { f.BeginInvoke((System.Action)(() => f.DialogResult = DialogResult.Cancel)); } catch (System.Exception) { }
        }

        /// <summary>Runs a on the dialog's own thread and waits for it.</summary>
        public static void On(Control c, System.Action a)
        {
            var r = c.BeginInvoke(a);
            if (!r.AsyncWaitHandle.WaitOne(20000)) throw new TimeoutException("dialog action");
            c.EndInvoke(r);
        }

        public static T On<T>(Control c, Func<T> f) { T v = default(T); On(c, () => { v = f(); }); return v; }

        static T Poll<T>(Func<T> probe, string what, int ms) where T : class
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            for (;;)
            {
                var v = probe();
                if (v != null) return v;
                if (DateTime.UtcNow > end) throw new TimeoutException("Waited " + ms + " ms for " + what);
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>Small helpers: private members of the add-in's forms, its resources, the registry key it uses.</summary>
    static class H
    {
        public const string Alice = "alice@alpha.test", Bob = "bob@beta.test";

        public static object Field(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }

        public static T Field<T>(object o, string name) => (T)Field(o, name);

        /// <summary>A click on a control, as the user's mouse gives it.</summary>
        public static void Click(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });

        /// <summary>Whether the window system passes the user's clicks and keys to the control's window.</summary>
        public static bool TakesInput(Control c) => (bool)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI")
            .GetMethod("IsEnabled", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, new object[] { c.Handle });

        static readonly ResourceManager resources = new ResourceManager("Vellevio.Properties.Resources", typeof(AddinModule).Assembly);
        public static string Res(string name) => resources.GetString(name);

        public static RegistryKey Key() => Registry.CurrentUser.CreateSubKey(@"Software\KrypteretMail");
        public static object Reg(string name) { using (var k = Key()) return k.GetValue(name); }

        public static string Temp()
        {
            var d = Path.Combine(Path.GetTempPath(), "vellevio-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static MAPIFolder Folder(ApplicationClass app, OlDefaultFolders f) => app.Session.GetDefaultFolder(f);
        public static List<MailItem> Mails(MAPIFolder f) => f.Items.Cast<MailItem>().ToList();
        public static object Prop(MailItem m, string name) => m.UserProperties.Find(name)?.Value;

        /// <summary>The queued-mail folder (Outbox\FolderEncryptedMail), or null.</summary>
        public static MAPIFolder Queue(ApplicationClass app) =>
            Folder(app, OlDefaultFolders.olFolderOutbox).Folders.Cast<MAPIFolder>().FirstOrDefault(f => f.Name == Res("FolderEncryptedMail"));

        public static MailItem NewMail(ApplicationClass app, string to, string subject)
        {
            var m = (MailItem)app.CreateItem(OlItemType.olMailItem);
            m.To = to; m.Subject = subject; m.HTMLBody = "<html><body><p>" + subject + "</p></body></html>";
            return m;
        }

        /// <summary>A mail left queued in the Outbox's Vellevio folder (as after a send while signed out).</summary>
        public static void LeaveQueuedMail(ApplicationClass app)
        {
            var queue = Queue(app) ?? Folder(app, OlDefaultFolders.olFolderOutbox).Folders.Add(Res("FolderEncryptedMail"));
            var m = NewMail(app, Bob, "Left over");
            m.Save();
            m.UnRead = true;
            m.Move(queue);
        }

        /// <summary>Imports one mail-drop file into the Inbox of app (Send/Receive), as a mail from the network.</summary>
        public static MailItem Receive(ApplicationClass app, string drop, string to, string headers, params (string name, string cid)[] attachments)
        {
            var mail = new Newtonsoft.Json.Linq.JObject
            {
                ["from"] = Bob, ["fromName"] = "Bob", ["to"] = new Newtonsoft.Json.Linq.JArray(new Newtonsoft.Json.Linq.JObject { ["name"] = "", ["address"] = to }),
                ["subject"] = "Hello", ["htmlBody"] = "<p>Hello</p>", ["sentOn"] = "2026-12-14T10:00:00Z", ["headers"] = headers,
                ["attachments"] = new Newtonsoft.Json.Linq.JArray(attachments.Select(a => new Newtonsoft.Json.Linq.JObject { ["fileName"] = a.name, ["contentId"] = a.cid, ["data"] = "eA==" }))
            };
            File.WriteAllText(Path.Combine(drop, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json"), mail.ToString());
            var before = Mails(Folder(app, OlDefaultFolders.olFolderInbox)).Select(m => m.EntryID).ToList();
            app.SendAndReceive();
            return Mails(Folder(app, OlDefaultFolders.olFolderInbox)).Single(m => !before.Contains(m.EntryID));
        }
    }

    /// <summary>
    /// A user's Outlook with the add-in: the API stand-in on a free loopback port with its own data, the registry's URL
    /// pointing at it (the key's other values cleared), a store in a temporary profile folder with a mail drop, and the
    /// real AddinModule loaded by Host.Load into the running ApplicationClass, explorer opened, start-up completed.
    /// </summary>
    sealed class Outlook : IDisposable
    {
        public readonly string Dir = H.Temp();
        public readonly ApiServer Api;
        public readonly string Url;
        public ApplicationClass App;
        public AddinModule Module;
        public ExplorerClass Explorer;

        public Outlook(string account = H.Alice, int jwtLifetime = 3600, bool localhost = false, Action<ApplicationClass> before = null)
        {
            var data = Path.Combine(Dir, "api");
            Directory.CreateDirectory(data);
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(Outlook).Assembly.Location), "apidata", "data.json"), Path.Combine(data, "data.json"));
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Api = new ApiServer(port, data, Drop, jwtLifetime);
            Api.Start();
            Url = localhost ? Api.Url.Replace("127.0.0.1", "localhost") : Api.Url;
            using (var k = H.Key()) foreach (var n in k.GetValueNames()) k.DeleteValue(n);
            Host.WriteApiUrl(Url);
            Start(account, before);
        }

        public string Drop => Path.Combine(Dir, "drop");

        /// <summary>Outlook starts: the store opens, the add-in joins, the explorer opens, start-up completes.</summary>
        public void Start(string account, Action<ApplicationClass> before = null)
        {
            App = ApplicationClass.Start(Path.Combine(Dir, account), account, account.Split('@')[0], Drop);
            before?.Invoke(App);
            Ui.Run(() =>
            {
                Module = (AddinModule)Host.Load(typeof(AddinModule).Assembly.Location, App);
                Explorer = App.OpenExplorer();
            });
            Ui.Post(() => Module.StartupComplete());
            Ui.Run(() => { });
        }

        /// <summary>Outlook closes (Quit, then the add-in's shutdown); a dialog that Quit opens is left to the caller.</summary>
        public Task Close()
        {
            var m = Module;
            Module = null;
            return Ui.Post(() => Host.Shutdown(m, App)).ContinueWith(t => Ui.Run(() =>
            {
                m.timerJwtKeepAlive?.Stop();
                m.backgroundWorker?.timer.Stop();
                m.Dispose();
            }));
        }

        public void Restart(Action<ApplicationClass> before = null)
        {
            var account = ((_NameSpace)App.Session).Accounts[1].SmtpAddress;
            Settle(Close());
            Start(account, before);
        }

        static void Settle(Task closing)
        {
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!closing.Wait(100) && DateTime.UtcNow < end) Dialogs.CloseAll();
            Dialogs.CloseAll();
        }

        public void Dispose()
        {
            try { if (Module != null) Settle(Close()); }
            finally
            {
                Api.Stop();
                try { Directory.Delete(Dir, true); } catch (System.Exception) { }
            }
        }

        // ---- what the user sees and touches ----

        public T Ribbon<T>(string name) where T : ADXRibbonControl => H.Field<T>(Module, name);

        public void Click(string button) => Ui.Post(() => Ribbon<ADXRibbonButton>(button).PerformClick(Explorer));
        public void Check(string box, bool pressed) => Ui.Run(() => Ribbon<ADXRibbonCheckBox>(box).PerformClick(Explorer, pressed));

        public bool SignedIn => Ui.Run(() => Module.User.LoggedInToBackend && Module.adxRibbonLogoutButton.Visible && !Module.adxRibbonLoginButton.Visible);

        /// <summary>Ribbon Sign in, then the sign-in dialog: email and password, Sign in, the passcode the API sent, Send.</summary>
        public void SignIn(string email, string password)
        {
            Click("adxRibbonLoginButton");
            CompleteSignIn(email, password);
        }

        public void CompleteSignIn(string email, string password)
        {
            var form = Dialogs.Wait<UserLoginForm>();
            Dialogs.On(form, () =>
            {
                form.emailTextBox.Text = email;
                form.passwordTextBox.Text = password;
                H.Click(H.Field<Button>(form, "loginButton"));
            });
            Ui.Until(() => form.passcodePanel.Visible && form.Challenge != "", "the passcode panel");
            Dialogs.On(form, () =>
            {
                form.passcodeTextBox.Text = Api.LastPasscode(email);
                H.Click(H.Field<Button>(form, "passcodeSendButton"));
            });
            Ui.Until(() => !form.Visible && SignedIn, "signed in");
        }

        /// <summary>A stored secret of the add-in (registry value dataN), decrypted as the add-in does.</summary>
        public string Secret(string name)
        {
            var v = H.Reg(name) as string;
            return v == null ? null : Encrypter.Decrypt(v, Module.User.UserSID.ToString());
        }

        /// <summary>Opens a compose inspector on the mail (New mail) and gives its compose region.</summary>
        public VellevioComposeForm Compose(MailItem mail)
        {
            Ui.Run(() => mail.Display());
            return Ui.Until(() => Module.adxOlFormsCollectionItem1.GetForm(mail.GetInspector) as VellevioComposeForm, "the compose region");
        }
    }

    /// <summary>Plays another user's add-in against the API stand-in: signs in and sends an encrypted message.</summary>
    static class Sender
    {
        public static StoredMessage Send(ApiServer api, string email, string password, string to, string subject, string html, string queues,
            params (string name, string data, string cid)[] files)
        {
            string Call(string method, string path, Dictionary<string, string> headers, byte[] body = null, string type = null)
            {
                var q = (HttpWebRequest)WebRequest.Create(api.Url + path);
                q.Method = method;
                foreach (var h in headers) q.Headers[h.Key] = h.Value;
                if (body == null && method == "POST") q.ContentLength = 0;
                if (body != null)
                {
                    q.ContentType = type;
                    using (var s = q.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                using (var r = q.GetResponse()) return new StreamReader(r.GetResponseStream()).ReadToEnd();
            }
            Newtonsoft.Json.Linq.JObject J(string s) => Newtonsoft.Json.Linq.JObject.Parse(s);

            var challenge = (string)J(Call("POST", "/v1/user/login", new Dictionary<string, string> { ["x-username"] = email, ["x-password"] = password }))["challenge"];
            var token = (string)J(Call("POST", "/v1/otp/validate", new Dictionary<string, string> { ["x-challenge"] = challenge, ["x-passcode"] = api.LastPasscode(email) }))["token"];
            var create = J(Call("POST", "/v1/inbound", new Dictionary<string, string> { ["x-token"] = token },
                System.Text.Encoding.UTF8.GetBytes(new Newtonsoft.Json.Linq.JObject
                {
                    ["subject"] = subject, ["attachments"] = files.Length + 1,
                    ["recipients"] = new Newtonsoft.Json.Linq.JArray(new Newtonsoft.Json.Linq.JObject { ["email"] = to, ["displayname"] = to, ["type"] = 1 })
                }.ToString()), "application/json"));
            var id = (string)create["inboundId"];
            foreach (var f in new[] { ("body.html", html, "") }.Concat(files))
            {
                var h = new Dictionary<string, string> { ["x-token"] = token, ["x-message-id"] = id, ["x-attachment-type"] = f.Item1 == "body.html" ? "1" : "2" };
                if (f.Item3 != "") h["x-cid"] = f.Item3;
                var body = "--b\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + f.Item1 + "\"\r\nContent-Type: application/octet-stream\r\n\r\n" + f.Item2 + "\r\n--b--\r\n";
                Call("POST", "/v1/inboundattachment", h, System.Text.Encoding.UTF8.GetBytes(body), "multipart/form-data; boundary=b");
            }
            Call("GET", "/v1/inbound/send", new Dictionary<string, string> { ["x-token"] = token, ["x-message-id"] = id, ["x-message-queues"] = queues });
            return api.Messages.Single(m => m.Id.ToString() == id);
        }
    }
}
