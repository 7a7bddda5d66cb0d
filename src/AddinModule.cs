/*
 * Runs an Outlook add-in built on Add-in Express. It ties ribbon controls and Outlook application
 * events to handlers, keeps a backend user and a Redemption MAPI session, and routes outgoing and
 * incoming mail through the add-in's encryption flow. The forms manager's initialize handler
 * creates User and picks the API URL. The startup-complete handler registers hotkeys, starts a
 * five-minute keep-alive timer and runs InitUser, which resolves the mail folders, checks for
 * updates and probes the backend session. InitFolders caches folder entry ids that the
 * folder-switch, selection and new-mail handlers compare against, and sends flagged for encryption
 * are cancelled and moved to an outbox subfolder for a background worker.
 */
using AddinExpress.MSO;
using AddinExpress.OL;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Vellevio.Dalmetia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Exception = System.Exception;
using Timer = System.Timers.Timer;
using Application = System.Windows.Forms.Application;

namespace Vellevio
{
    /// <summary>
    /// Represents the entry point for the add-in implementation.
    /// </summary>
    [Guid("9217644E-09BD-4166-9C82-83D3CF5E3FE5"), ProgId("Vellevio.AddinModule")]
    public class AddinModule : ADXAddinModule
    {
        #region Properties
        /// <summary>
        /// Gets the IContainer instance, which contains all Add-in Express components.
        /// </summary>
        /// <returns></returns>
        public override IContainer GetContainer()
        {
            // Creates the container lazily on first request, so every later call returns the same
            // instance that InitializeComponent also fills.
            if (components == null)
                components = new Container();
            return components;
        }

        /// <summary>
        /// Runs when the assembly is registered for COM and hands the type to Add-in Express so it
        /// writes the add-in's registration entries.
        /// </summary>
        [ComRegisterFunction()]
        public static void AddinRegister(Type t)
        {
            ADXRegister(t);
        }

        /// <summary>
        /// Counterpart of AddinRegister, run on COM unregistration so the entries written by
        /// ADXRegister are removed.
        /// </summary>
        [ComUnregisterFunction()]
        public static void AddinUnregister(Type t)
        {
            ADXUnregister(t);
        }

        /// <summary>
        /// Adds nothing to the base behaviour. It only forwards to the base class.
        /// </summary>
        public override void UninstallControls ()
		{
			base.UninstallControls();
		}
		/// <summary>
		/// Provides access to the instance of the Add-in Express add-in module from anywhere in the addin's code.
		/// </summary>
        public static AddinModule CurrentInstance
        {
            // Casts the base class's single instance to this type, so static callers can reach
            // fields such as User, the cached folders and the forms collections.
            get { return (AddinModule) ADXAddinModule.CurrentInstance; }
        }
        /// <summary>
        /// Returns the reference to the Outlook Application object.
        /// </summary>
        public _Application OutlookApp
        {
            get
            {
                // The as-cast yields null when the host is not Outlook, and callers below
                // dereference the result directly.
                return this.HostApplication as _Application;
            }
        }

        /// <summary>
        /// Hides the inherited member with new and reports the culture of the calling thread, which
        /// can differ between the UI thread and timer threads.
        /// </summary>
        public new CultureInfo CurrentCulture()
		{
			return Thread.CurrentThread.CurrentCulture;
		}

        /// <summary>
        /// Backed by the pluginVersion constant, which also feeds the version label set in the
        /// constructor.
        /// </summary>
        public string PluginVersion { get { return pluginVersion; } }
        /// <summary>
        /// Starts from the application settings value. AdxOlFormsManager1_OnInitialize then
        /// replaces it with the user's stored URL or defaultApiUrl.
        /// </summary>
        public string API_URL { get; set; }= Properties.Settings.Default.apiurl;
        /// <summary>
        /// First assigned in AdxOlFormsManager1_OnInitialize and replaced by the logout handlers.
        /// Most handlers read it without a null check, so they rely on it being set.
        /// </summary>
        public VellevioUser User { get; set; }

        /// <summary>
        /// Lock object held for the whole of InitFolders, so two calls cannot interleave their
        /// writes to the folder fields and cached entry ids.
        /// </summary>
        private  readonly object updateFolders = new object();

        /// <summary>
        /// Fixed ring buffer of the 100 most recent Log messages. Older slots are overwritten and
        /// ReadLog dumps it into the support report.
        /// </summary>
        private readonly string[] userLog = new string[100];
        /// <summary>
        /// Running count of Log calls. It only grows, and the slot used is this value modulo the
        /// buffer length.
        /// </summary>
        private int userLogIndex;
        /// <summary>
        /// Entry ids already passed to conversion. It is locked in ConvertVellevioMail and entries
        /// are never removed.
        /// </summary>
        private readonly List<string> convertingIds = new List<string>();
        /// <summary>
        /// Global hotkey that builds the support report. It is registered at startup and disposed
        /// on shutdown.
        /// </summary>
        private readonly HotKeys debugKey = new HotKeys();
        /// <summary>
        /// Global hotkey that runs the updater immediately.
        /// </summary>
        private readonly HotKeys updateKey = new HotKeys();
        public bool DevMode { get; set; }
        public bool QaMode { get; set; }
        public bool BetaMode { get; set; }
        /// <summary>
        /// Set only by the folder-switch handler. It gates the selection-change handler so that
        /// only inbox selections trigger conversion.
        /// </summary>
        public bool CurrentlyInInbox { get; set; }
        /// <summary>
        /// Set alongside CurrentlyInInbox, by comparing the current folder's entry id with the
        /// cached sent folder id.
        /// </summary>
        public bool CurrentlyInSent { get; set; }
        /// <summary>
        /// Keep-alive timer created on startup and stopped on Quit. Its Elapsed handler runs on a
        /// thread-pool thread, not on the Outlook UI thread.
        /// </summary>
        public Timer timerJwtKeepAlive;
        #endregion

        /// <summary>
        /// Represents the entry point for the add-in implementation.
        /// </summary>
        public AddinModule()
        {
            // Visual styles must be on before any Windows Forms control is created, so this runs
            // before InitializeComponent builds the ribbon components.
            Application.EnableVisualStyles();

            // Replaces the field initializer's value with the localized resource name. Both the
            // outbox scan in InitUser and the Quit check look for subfolders with this exact name.
            folderNameVellevioOut = Properties.Resources.FolderEncryptedMail;

            InitializeComponent();
            // Builds the version label from the localized "Version" resource and the compiled-in
            // constant, for example "Version: " followed by the pluginVersion value.
            this.adxRibbonLabelVersion.Caption = Properties.Resources.Version + ": " + pluginVersion;
        }

        /// <summary>
        /// Checks that the JWT token is alive!
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The whole tick is wrapped so that a failure is logged instead of escaping on the
            // timer thread, and the timer keeps firing every five minutes.
            try
            {
                // Only refreshes when a backend session exists. A user who never logged in causes
                // no network calls.
                if (User.LoggedInToBackend == true)
                {
                    // The calls are not awaited here, so the catch below only sees exceptions
                    // thrown before each call returns its task.
                    User.KeepSessionAlive();
                    User.ApiCustomerDeliveryOptions();
                }

            } catch(Exception ex)
            {
                Log("Timer_Elapsed: " + ex.Message);
            }
        }

        /// <summary>
        /// Is run when the addin is loaded
        /// Registers hotkeys
        /// </summary>
        private void AddinModule_AddinStartupComplete(object sender, System.EventArgs e)
        {
            // Creates or refreshes the Redemption session once Outlook has finished starting, so
            // its MAPI object is available to bind to.
            rdoSession = RdoSession();

            // The JWT token expires once every hour :(
            timerJwtKeepAlive = new Timer(5 * 60 * 1000);
            // The interval is 5 × 60 × 1000 = 300,000 ms, so the session is refreshed twelve times
            // per hour, well inside the hour-long token lifetime.
            timerJwtKeepAlive.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            timerJwtKeepAlive.Start();

            try
            {
                debugKey.KeyPressed += new EventHandler<KeyPressedEventArgs>(DebugHotKeyPressed);
                // Ctrl+Alt+Shift+P is tried first. Only if that combination cannot be registered
                // is Ctrl+Alt+Shift+O tried, and only if both fail is the failure logged.
                if (!debugKey.RegisterHotKey(ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift, Keys.P))
                    if (!debugKey.RegisterHotKey(ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift, Keys.O))
                    {
                        Log("Couldn't create Support HotKey");
                    }

                // Ctrl+Alt+Shift+U runs the updater with /checknow through UpdateHotKeyPressed.
                updateKey.KeyPressed += new EventHandler<KeyPressedEventArgs>(UpdateHotKeyPressed);
                if (!updateKey.RegisterHotKey(ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift, Keys.U))
                {
                    Log("Couldn't create Update HotKey");
                }

                // InitUser is started without being awaited, so its later awaited steps continue
                // after this handler returns. The empty catch only covers exceptions thrown before
                // its first await.
                InitUser();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Initializes a new Redemption mapi session instance if needed, and keeps it updated with the current mapi session from outlook
        /// </summary>
        public Redemption.RDOSession RdoSession()
        {
            // Returns the shared session. Failures are logged and whatever is in rdoSession is
            // still returned, which is null if creation itself failed.
            try
            {
                // The session object is created once through the Redemption loader. Later calls
                // only re-bind it.
                if (rdoSession == null)
                {
                    EventLogger.Information("RL: " + Redemption.RedemptionLoader.DllLocation64Bit);
                    rdoSession = Redemption.RedemptionLoader.new_RDOSession();
                }
                // To get a new mapi session ( under the same login )
                lock (rdoSession)
                {
                    // Handing Outlook's own MAPIOBJECT to Redemption makes both share one MAPI
                    // logon, so no second profile prompt or separate session appears.
                    try
                    {
                        MAPIOBJECT = OutlookApp.Session.MAPIOBJECT;
                        rdoSession.MAPIOBJECT = MAPIOBJECT;
                    }
                    catch (Exception e1)
                    {
                        EventLogger.Error("AddinModule::RdoSession: Couldn't set MAPIOBJECT, EX=" + e1.Message);
                        
                        // Falls back to an explicit Logon only when binding failed and the session
                        // is not yet logged on. An already-logged-on session is kept as it is.
                        if (!rdoSession.LoggedOn)
                        {
                            EventLogger.Error("AddinModule::RdoSession: Couldn't set MAPIOBJECT, Logged on instead");
                            rdoSession.Logon();
                        }
                    }
                }

            }
            catch (Exception e2)
            {
                EventLogger.Error("AddinModule::RdoSession: EX=" + e2.Message);
            }

            return rdoSession;
        }

        /// <summary>
        /// Provides easy access to the CurrentInstance.OutlookApp.Application.ActiveExplorer() method
        /// </summary>
        /// <returns></returns>
        public _Explorer ActiveExplorer()
        {
            // Goes through the Application property of the host's application object. It can
            // return null when Outlook has no explorer window.
            return OutlookApp.Application.ActiveExplorer();
        }

        /// <summary>
        /// Runs when the forms manager initializes. It upgrades persisted settings from a previous
        /// install, logs the environment, creates User and derives API_URL and the mode flags. Any
        /// exception is swallowed, which leaves User and the captions as they were.
        /// </summary>
        private void AdxOlFormsManager1_OnInitialize()
        {
            try
            {
                Properties.Settings.Default.Upgrade();

                EventLogger.Information("Vellevio Addin for MS Outlook initialized.\n" +
                    "UserAgent=" + Utilities.UserAgent() +
                    "\nWindowsOS=" + Utilities.GetWindowsVersion() +
                    "\nCurrentCulture=" + Thread.CurrentThread.CurrentCulture?.ToString() +
                    "\nCurrentUICulture=" + Thread.CurrentThread.CurrentUICulture?.ToString());

                Application.EnableVisualStyles();

                // A new VellevioUser is created here. Its URL, when not empty, takes precedence
                // over the built-in default API address.
                User = new VellevioUser();
                if (!string.IsNullOrEmpty(User.URL))
                {
                    API_URL = User.URL;
                }
                else
                {
                    API_URL = defaultApiUrl;
                }

                // The mode flags come from lower-cased URL substrings. A URL containing "://dev"
                // or "://localhost" sets DevMode, ".qa." sets QaMode and ".beta." sets BetaMode.
                DevMode = API_URL.ToLower().Contains("://dev") || API_URL.ToLower().Contains("://localhost");
                QaMode = API_URL.ToLower().Contains(".qa.");
                BetaMode = API_URL.ToLower().Contains(".beta.");

                // Each flag prepends its tag to the caption in turn, so a URL matching both QA and
                // beta gives "[BETA][QA]" followed by the tab's base caption.
                adxRibbonTab1.Caption = (DevMode ? "[DEV]" : "") + adxRibbonTab1.Caption;
                adxRibbonTab1.Caption = (QaMode ? "[QA]" : "") + adxRibbonTab1.Caption;
                adxRibbonTab1.Caption = (BetaMode ? "[BETA]" : "") + adxRibbonTab1.Caption;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// With checkCurrentRole true, the check uses the process token's Administrator role. With
        /// false, it resolves the account through a directory lookup. Any exception yields false.
        /// </summary>
        public static bool IsCurrentUserAdmin(bool checkCurrentRole = true)
        {
            try
            {
                var admin = false;

                // The identity wraps an OS token handle, hence the using block that releases it.
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    if (checkCurrentRole)
                    {
                        var principal = new WindowsPrincipal(identity);
                        admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    }
                    else
                        admin = IsAdministratorNoCache(identity.Name);
                }

                return admin;

            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Chooses a principal context and then scans the user's authorization groups. It returns
        /// true if any group SID is a well-known administrators SID for the machine, the domain or
        /// the enterprise.
        /// </summary>
        static bool IsAdministratorNoCache(string username)
        {
            try
            {
                System.DirectoryServices.AccountManagement.PrincipalContext pc;
                try
                {
                    // Throws ActiveDirectoryObjectNotFoundException on a computer not joined to a
                    // domain. That selects the local machine context in the outer catch.
                    System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                    try
                    {
                        pc = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain);
                    }
                    catch (System.DirectoryServices.AccountManagement.PrincipalServerDownException)
                    {
                        // A joined computer whose domain controller cannot be reached also falls
                        // back to the local machine's accounts.
                        pc = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Machine);
                    }
                }
                catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
                {
                    pc = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Machine);
                }

                // FindByIdentity returns null for an unknown name, which ends in false.
                // GetAuthorizationGroups includes nested memberships, so indirect admin groups
                // count.
                var usr = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(pc, username);
                if (usr != null)
                {
                    var groups = usr.GetAuthorizationGroups();
                    return groups.Any(principal =>
                        principal.Sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
                        principal.Sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid) ||
                        principal.Sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid) ||
                        principal.Sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid));
                }

            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Treats the add-in as installed for all users when its folder lies under the 32-bit
        /// Program Files folder. Any exception gives false.
        /// </summary>
        public static bool IsInstalledForAll()
        {
            try
            {
                // The folder containing the loaded add-in assembly, compared below as a plain
                // string prefix.
                string sExePath = Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString();
                string path = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                return sExePath.StartsWith(path);
            }
            catch
            {
            }

            return false;
        }

        private void UpdateHotKeyPressed(object sender, KeyPressedEventArgs e)
        {
            try
            {
                // A hotkey or button press passes true, so the updater starts with /checknow
                // instead of the /silent startup run.
                CheckUpdate(true);
            }
            catch (Exception x)
            {
                Log("AddinModule::updateHotKeyPressed : " + x.ToString());
            }
        }

        /// <summary>
        /// Decides whether an update check may run, finds the updater executable and launches it.
        /// Any failure is only logged.
        /// </summary>
        private void CheckUpdate(bool checkNow = false)
        {
            try
            {
                // Uses the directory-based admin check, not the token role, so group membership
                // counts even without elevation.
                var admin = IsCurrentUserAdmin(false);
                var installedForAll = IsInstalledForAll();
                Log("Admin: " + admin.ToString() + ", InstalledForAll: " + installedForAll.ToString());

                // A non-admin user cannot write to an all-users install, so the update button is
                // hidden and no check is made. An admin, or a per-user install, proceeds.
                if (!admin && installedForAll == true)
                {
                    Log("Can't update -> won't check for update");
                    adxRibbonUpdateButton.Visible = false;
                    return;
                }

                Log("Checking for update!");

                // The updater is expected in the parent of the add-in's folder, reached through
                // "..".
                string sExePath = Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location)?.ToString() + "\\..\\updater.exe";
                // Candidate paths are tried in turn: roaming app data, common app data, local app
                // data and Program Files (x86). The first that exists is used.
                string exePath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), sExePath);
                if (!File.Exists(exePath))
                {
                    exePath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), sExePath);
                }
                if (!File.Exists(exePath))
                {
                    exePath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sExePath);
                }
                if (!File.Exists(exePath))
                {
                    exePath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), sExePath);
                }

                if (File.Exists(exePath))
                {
                    // The Process handle is closed at once. The updater keeps running on its own
                    // and nothing waits for it.
                    Process.Start(exePath, checkNow == true ? "/checknow" : "/silent").Close();
                }
                else
                {
                    Log("Updater not found");
                }
            }
            catch (Exception x)
            {
                Log("AddinModule::Updater: " + x.Message);
            }
        }

        /// <summary>
        /// Checks the Outlook.Accounts list, and tries to find a match for the customers email, if the match is found, then use the inbox from that account
        /// </summary>
        public async Task InitFolders()
        {
            // The whole body runs under the updateFolders lock and contains no await, so the
            // method completes synchronously even though it is declared async.
            lock (updateFolders)
            {
                // The comparison below is an exact string match against lower-cased addresses, so
                // an account matches only if this value is already in lower case.
                var customerMail = User.Email;
                Explorer activeExplorer = OutlookApp.ActiveExplorer();
                if (activeExplorer != null)
                {
                    EventLogger.Information("AddinModule:initFolders Explorer found");

                    Account account = null;
                    if (customerMail != null)
                        foreach (Account acc in activeExplorer.Application.Session.Accounts)
                        {
                            try
                            {
                                // Each account's failures are swallowed, so an account that throws
                                // while its address is read is skipped and the scan moves on.
                                string address = null;
                                // When SmtpAddress or UserName is empty, the address comes from
                                // the account's current user entry instead of the account itself.
                                if (string.IsNullOrEmpty(acc.SmtpAddress) || string.IsNullOrEmpty(acc.UserName))
                                {
                                    // Only true for Exchange accounts
                                    AddressEntry addrEntry = acc.CurrentUser.AddressEntry;

                                    // For Exchange entries the primary SMTP address is read
                                    // through GetExchangeUser. Other entry types use the Address
                                    // property directly.
                                    if (addrEntry.Type == "EX")
                                        address = addrEntry.GetExchangeUser().PrimarySmtpAddress.ToLower();
                                    else
                                        address = addrEntry.Address.ToLower();
                                }
                                else
                                    address = acc.SmtpAddress.ToLower();

                                // The first matching account wins and the loop stops.
                                if (address != null && address == customerMail)
                                {
                                    account = acc;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                    // A matching account supplies the default folders of its own delivery store,
                    // which matters when several mailboxes are open in one profile.
                    if (account != null)
                    {
                        EventLogger.Information("AddinModule:initFolders Account is found");

                        folderInbox = account.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                        folderDeleted = account.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                        folderOutbox = account.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderOutbox);

                        folderSent = account.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);

                        // When the store reports no sent folder, the inbox's subfolders are
                        // searched for a name starting with "sent" or "sendt", ignoring case. The
                        // first hit is used.
                        if (folderSent == null && folderInbox != null)
                        {
                            foreach (MAPIFolder mf in folderInbox.Folders)
                            {
                                if (mf.Name.ToLower().StartsWith("sent") || mf.Name.ToLower().StartsWith("sendt"))
                                {
                                    EventLogger.Error("AddinModule:initFolders Missing Root Element: Setting sent to: " + mf.Name);

                                    folderSent = mf;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        EventLogger.Information("AddinModule:initFolders Account not found");

                        // Without a match, for example when customerMail is null, the session-wide
                        // default folders are used.
                        folderInbox = activeExplorer.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                        folderDeleted = activeExplorer.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                        folderOutbox = activeExplorer.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderOutbox);
                        folderSent = activeExplorer.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                    }
                }
                else
                {
                    EventLogger.Information("AddinModule:initFolders Explorer not found");
                }


                // The four checks below fill any folder still null from the session defaults. This
                // also covers the case with no active explorer, which never set them.
                if (folderInbox == null)
                {
                    EventLogger.Information("AddinModule:initFolders folderInbox, not found setting it to default");
                    folderInbox = OutlookApp.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                }
                if (folderDeleted == null)
                {
                    EventLogger.Information("AddinModule:initFolders folderDeleted, not found setting it to default");
                    folderDeleted = OutlookApp.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                }
                if (folderOutbox == null)
                {
                    EventLogger.Information("AddinModule:initFolders folderOutbox, not found setting it to default");
                    folderOutbox = OutlookApp.Session.GetDefaultFolder(OlDefaultFolders.olFolderOutbox);
                }
                if (folderSent == null)
                {
                    EventLogger.Information("AddinModule:initFolders folderSent, not found setting it to default");
                    folderSent = OutlookApp.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                }

                // The entry ids are cached for cheap comparisons in event handlers such as the
                // folder switch and ConvertVellevioMail.
                folderInboxID = folderInbox?.EntryID;
                // A null folder leaves its cached id null, and then no folder's entry id compares
                // equal to it.
                folderDeletedID = folderDeleted?.EntryID;
                folderOutboxID = folderOutbox?.EntryID;
                folderSentID = folderSent?.EntryID;

                // Outlook raises no folder switch for the folder it opens with.
                if (activeExplorer != null) AdxOutlookAppEvents1_ExplorerFolderSwitch(this, activeExplorer);
            }
        }

        /// <summary>
        /// Update the addin state depending on the user that just logged in
        /// </summary>
        /// <returns></returns>
        private async Task InitUser()
        {
            // Runs the updater in /silent mode before anything else.
            CheckUpdate();

            // Resolves and caches the mail folders. The outbox scan further down reads
            // folderOutbox set by this call.
            InitFolders();

            // Mirrors the stored hide preference into the ribbon checkbox so the UI reflects it
            // from the start.
            adxRibbonHideCheckBox.Pressed = User.HideEncryptedMail;

            // Remove decoded mails
            try
            {
                // Removes the whole temporary folder used for decoded mails, together with its
                // contents. A locked file makes the delete fail, and that is only logged.
                string tempFolder = Path.GetTempPath() + "\\Vellevio\\";
                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, true);
                }
            }
            catch (Exception ex)
            {
                Log("AddinModule::initUser Exception [3] : " + ex.ToString());
            }

            // Check that the server is up and running, won't show error if user is offline
            try
            {
                // Contacts the server only when stored login data exists. A user with no saved
                // credentials sees no error.
                if (!User.IsLoginInformationMissing())
                {
                    await User.KeepSessionAlive();
                    await User.ApiCustomerDeliveryOptions();
                }
            }
            catch (Exception ex)
            {
                Log("AddinModule::initUser Exception [2] : " + ex.ToString());
                // Logs the localized "API is down" message with the current API_URL substituted
                // into it.
                Log(string.Format(Properties.Resources.EncryptedMailApiIsDown, API_URL));
            }

            try
            {
                if (User.LoggedInToBackend)
                {
                    // The send-all checkbox and the background worker are only set up when the
                    // session check above left the user logged in.
                    adxRibbonSendAllMailsEncryptedCheckBox.Pressed = User.SendAllMailsEncrypted;

                    backgroundWorker = new VellevioBackgroundWorker(this, OutlookApp.Application);
                }

                // Check if there are any unsent messages
                if (folderOutbox != null)
                {
                    // Only outbox subfolders are scanned, not the outbox's own items.
                    Folders folders = folderOutbox.Folders;
                    int c = 0;
                    // Queued mails are counted only in outbox subfolders named
                    // folderNameVellevioOut. A non-zero count with no backend session forces a
                    // login prompt so they can be sent.
                    foreach (Folder folder in folders)
                    {
                        if (folder.Name.Equals(folderNameVellevioOut))
                        {
                            // Every item in such a subfolder counts, read or unread. Two matching
                            // subfolders holding 2 and 3 items give c = 5.
                            c += folder.Items.Count;
                        }
                    }

                    // Queued mail plus a missing session shows a notice and then the login dialog.
                    // The message box's own failure is ignored so the login still runs.
                    if (c > 0 && !User.LoggedInToBackend)
                    {
                        // Login and send unsent messages
                        try
                        {
                            MessageBox.Show(Properties.Resources.UnsentMailsInOutboxTextPleaseLogon, "Vellevio");
                        }
                        catch { }
                        await LoginToBackend();
                    }
                }
            }
            catch (Exception ex)
            {
                Log("AddinModule::initUser Exception : " + ex.ToString());
            }
        }

        /// <summary>
        /// Internal silent log for debugging purposes
        /// </summary>
        /// <param name="message"></param>
        public void Log(string message)
        {
            // Any exception is swallowed, so logging can never break the caller.
            try
            {
                // The index is incremented before use, so the first message lands in slot 1. The
                // 100th goes to 100 % 100 = 0 and the 101st overwrites slot 1.
                userLog[++userLogIndex % userLog.Length] = DateTime.Now.ToString() + " - " + message;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks backwards from the newest entry for at most 100 entries while the index stays
        /// above zero. After 3 messages it emits slots 3, 2 and 1, newest first.
        /// </summary>
        public string ReadLog()
        {
            StringBuilder sb = new StringBuilder();
            var i = userLogIndex;
            int k = 0;
            // With 150 messages written, i starts at 150 and stops after 100 entries, emitting
            // slots 50 down to 0 and then 99 down to 51.
            while (i > 0 && k++ < userLog.Length)
            {
                sb.AppendLine(userLog[i-- % userLog.Length]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Looks for the class id under the 32-bit view first and then the native CLSID key.
        /// Finding either one counts as registered.
        /// </summary>
        bool IsRegistered(string clsid)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
            {
                // The opened subkey is disposed only when found. The root key is released by the
                // using block.
                RegistryKey key = root.OpenSubKey("Wow6432Node\\CLSID\\" + clsid) ?? root.OpenSubKey("CLSID\\" + clsid);
                if (key != null)
                {
                    key.Dispose();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a plain-text support report and opens it in a new modal mail window. Any failure
        /// only goes to the in-memory log.
        /// </summary>
        private void DebugHotKeyPressed(object sender, KeyPressedEventArgs e)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("OS: " + Environment.OSVersion.ToString());
                // Records Outlook's version together with the thread's UI culture and formatting
                // culture.
                sb.AppendLine("Outlook: " + OutlookApp.Version.ToString() + " [" + Thread.CurrentThread.CurrentUICulture.Name + ", " + CultureInfo.CurrentCulture.Name + "]");

                // Lists every COM add-in loaded in this Outlook by description, to help spot
                // conflicts.
                foreach (Microsoft.Office.Core.COMAddIn a in OutlookApp.COMAddIns)
                {
                    sb.AppendLine(" - Addin: " + a.Description);
                }
                // File version lookups can throw, for example when a file is missing. This inner
                // catch keeps the rest of the report intact when they fail.
                try
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    sb.AppendLine("Vellevio: " + System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location).ProductVersion.ToString());
                    sb.AppendLine("Installed Location: " + System.IO.Directory.GetParent(asm.Location)?.ToString());

                    var assembly = typeof(AddinModule).Assembly;
                    var assemblies = assembly.GetReferencedAssemblies();
                    foreach (var assemblyName in assemblies)
                    {
                        sb.AppendLine(" - Dll: " + assemblyName.Name + " (" + assemblyName.Version?.ToString() + ")");
                    }

                    // Checks two fixed class ids in the registry. Their results are reported as
                    // the 32/64 registration pair.
                    bool redemptionLive = IsRegistered("{29AB7A12-B531-450E-8F7A-EA94C2F3C05F}");
                    bool redemptionSafe = IsRegistered("{E54C5168-AA8C-405F-9C14-A4037302BD9D}");
                    // The Redemption version is read from the DLL beside the add-in assembly.
                    sb.AppendLine(" - Dll: Redemption (" + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Directory.GetParent(asm.Location)?.ToString() + "\\Redemption.dll").ProductVersion.ToString() + "), registered 32/64: " + redemptionLive.ToString() + "," + redemptionSafe.ToString());
                    sb.AppendLine(" - Dll: Redemption Loader (" + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Directory.GetParent(asm.Location)?.ToString() + "\\Redemption.dll").ProductVersion.ToString() + ")");
                }
                catch { }

                sb.AppendLine("API server: " + API_URL);

                sb.AppendLine("User: " + User.Email);
                sb.AppendLine("User Logged In: " + User.LoggedInToBackend.ToString());
                sb.AppendLine("folderInboxID: " + folderInboxID);
                sb.AppendLine("folderDeletedID: " + folderDeletedID);
                sb.AppendLine("folderOutboxID: " + folderOutboxID);
                sb.AppendLine("folderSentID: " + folderSentID);
                // Worker details are only added once a background worker has been created, which
                // happens on login.
                if (backgroundWorker != null)
                {
                    sb.AppendLine("BackendWorker Running: " + backgroundWorker.Running.ToString());
                    sb.AppendLine("BackendWorker Status: " + backgroundWorker.WorkerStatus);
                }
                sb.AppendLine("");

                sb.AppendLine("UI Log: ");
                sb.AppendLine(ReadLog());

                sb.AppendLine("Event Log: ");
                // The add-in's persistent event log follows the in-memory UI log.
                sb.AppendLine(MLog.readLog());

                // The mail is created through a new Application object instead of OutlookApp.
                var outlookApp = new ApplicationClass();
                var mailItem = (MailItem)outlookApp.CreateItem(OlItemType.olMailItem);

                mailItem.Subject = "Vellevio Support Mail";
                mailItem.To = "support@securemail.example";
                mailItem.Body = sb.ToString();

                // Display(true) shows the mail modally, so this handler blocks until the user
                // sends or closes it.
                mailItem.Display(true);
            }
            catch (Exception ex)
            {
                Log("AddinModule::debugHotKeyPressed ex: " + ex.ToString());
            }
        }

        /// <summary>
        /// Formats each user property as a tab-indented "'name' = 'value'" line, for the send
        /// trace.
        /// </summary>
        private string ShowUserProperties(MailItem mailItem)
        {
            StringBuilder sb = new StringBuilder();
            UserProperties properties = mailItem.UserProperties;
            try
            {
                // Outlook collections are 1-based, hence the range from 1 up to and including
                // Count.
                for (int i = 1; i <= properties.Count; i++)
                {
                    UserProperty property = properties[i];
                    if (property != null)
                    {
                        sb.AppendFormat("\n\t - '{0}' = '{1}'", property.Name, property.Value);
                        // Each property's COM reference is released as soon as it has been
                        // formatted, so the count of live references stays small.
                        if (Marshal.IsComObject(property)) Marshal.ReleaseComObject(property);
                        property = null;
                    }

                }
            }
            catch (System.Exception ex)
            {
                // On failure the user sees the message and it is also returned in place of the
                // list. The finally still releases the collection.
                System.Windows.Forms.MessageBox.Show(ex.Message);
                return ex.Message;
            }
            finally
            {
                if (properties != null)
                {
                    if (Marshal.IsComObject(properties)) Marshal.ReleaseComObject(properties);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Intercepts sends of mails flagged for encryption. Plain sends pass through untouched.
        /// Flagged sends are checked for certificate use, cancelled and moved to the add-in's
        /// outbox subfolder instead of going through Outlook, and may prompt a login. A trace of
        /// each step taken is logged in the finally.
        /// </summary>
        private void AdxOutlookAppEvents1_ItemSend(object sender, ADXOlItemSendEventArgs e)
        {
            string debugMsg = "\n - ItemSend called";

            if (e.Item is MailItem)
            {
                debugMsg += "\n - Item is mail";
                MailItem itm = e.Item as MailItem;

                try
                {
                    if (itm != null)
                    {
                        debugMsg += "\n - mailItem is not null";
                        debugMsg += "\n - mailItem userProperties: " + ShowUserProperties(itm);

                        // Only mails carrying the add-in's encryption flag go further. All others
                        // are logged as not flagged and sent normally.
                        if (MailProperty.vellevioEncryptionEnabled(itm))
                        {
                            debugMsg += "\n - mailItem is a vellevio mail";
                            // A mail already encrypted with a certificate shows a warning, but
                            // e.Cancel is not set, so Outlook's own send goes ahead.
                            if (MailProperty.IsEncryptedWithACertificate(itm))
                            {
                                debugMsg += "\n - mailItem is encrypted with certificate";
                                System.Windows.Forms.MessageBox.Show(Properties.Resources.DoubleEncryption, "Vellevio");
                            }
                            else if (MailProperty.IsSignedWithACertificate(itm))
                            {
                                // A certificate-signed mail shows a warning, and the send is
                                // cancelled so that it is neither sent nor moved.
                                debugMsg += "\n - mailItem is signed with certificate";
                                System.Windows.Forms.MessageBox.Show(Properties.Resources.EncryptionAndSigned, "Vellevio");

                                // Stop this send
                                e.Cancel = true;
                            }
                            else
                            {
                                debugMsg += "\n - mailItem isn't encrypted nor signed";

                                // An inspector is present for a mail composed in its own window or
                                // inline.
                                var inspector = itm.GetInspector;
                                if (inspector != null)
                                {
                                    debugMsg += "\n - mailItem got Inspector";

                                    try
                                    {
                                        // Stop this send
                                        e.Cancel = true;
                                        // Outlook's native send was cancelled just before this, so
                                        // from here on the add-in is responsible for the mail.
                                        debugMsg += "\n - mailItem cancelled send event";

                                        // Resolves every recipient name to an address entry before
                                        // they are checked.
                                        itm.Recipients.ResolveAll();

                                        debugMsg += "\n - mailItem resolved recipients";

                                        VellevioComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(inspector) as VellevioComposeForm;
                                        if (composeForm != null)
                                        {
                                            debugMsg += "\n - got composeform";

                                            // Recheck the recievers just in case
                                            composeForm.FindRecipientInfo(itm, true).Wait();
                                            // The recipient check is waited on synchronously
                                            // because this handler must decide before Outlook
                                            // continues.
                                            debugMsg += "\n - resolved recipients";

                                            debugMsg += "\n - mail checked : " + MailProperty.IsChecked(itm).ToString() + ", ignore : " + MailProperty.ignoreDelivery(itm).ToString();

                                            // When recipients were not all confirmed and the user
                                            // did not choose to ignore delivery, the form reports
                                            // it and the method returns. The send stays cancelled,
                                            // and both finally blocks still release the inspector
                                            // and log the trace.
                                            if (MailProperty.IsChecked(itm) == false && MailProperty.ignoreDelivery(itm) == false)
                                            {
                                                debugMsg += "\n - some recipients couldn't recieve safely";
                                                composeForm.ShowCant();
                                                return;
                                            }
                                        }

                                        // Mark the mail as ready to be sent (removes the ability to edit it if not already sent)
                                        MailProperty.SetUserProperty(itm, MailPropertyType.Queued, true);
                                        // The queued flag is stored as a user property on the
                                        // mail, which is saved next.
                                        debugMsg += "\n - mail marked as queued";

                                        // If it was updated then save it
                                        itm.Save();
                                        debugMsg += "\n - mail saved";

                                        // Check how we should handle the mail (depending on if it's already moved/sent or not)
                                        if (ExtendedExplorer.IsInlineResponseMail(itm.Application.ActiveExplorer()))
                                        {
                                            // An inline reply lives in the explorer, not in its
                                            // own window, so after the move it is discarded
                                            // through Redemption's explorer wrapper.
                                            debugMsg += "\n - mail inline response";

                                            var response = ExtendedMailItem.MoveMailToVellevioOutbox(itm);
                                            debugMsg += "\n - mail moved : " + response.Success.ToString();

                                            Redemption.SafeExplorer safeExplorer = new Redemption.SafeExplorer();
                                            safeExplorer.Item = itm.Application.ActiveExplorer();
                                            safeExplorer.ActiveInlineResponseDiscard();
                                            debugMsg += "\n - mail discarded";
                                            if (Marshal.IsComObject(safeExplorer)) Marshal.ReleaseComObject(safeExplorer);
                                        }
                                        else
                                        {
                                            debugMsg += "\n - mail isn't inline response";

                                            // For a separate compose window the moved item is
                                            // saved. A save failure is only a warning, and the
                                            // window is then closed without prompting to save.
                                            var response = ExtendedMailItem.MoveMailToVellevioOutbox(itm);
                                            debugMsg += "\n - mail moved : " + response.Success.ToString();
                                            try
                                            {
                                                itm.Save();
                                                debugMsg += "\n - mail saved";
                                            }
                                            catch (Exception ex1)
                                            {
                                                EventLogger.Warning("AddinModule: Could not be saved, EX=" + ex1.Message);
                                            }

                                            itm.Application.ActiveInspector().Close(OlInspectorClose.olDiscard);
                                            debugMsg += "\n - mail discarded";
                                        }

                                        // Check if we're logged in, if not then ask to login
                                        if (!User.LoggedInToBackend)
                                        {
                                            // Queued mail needs a backend session to be delivered,
                                            // so a login is requested with the reason text for
                                            // sending.
                                            debugMsg += "\n - user not logged in";

                                            // .Result blocks this handler until the login dialog
                                            // and its checks have finished.
                                            var login = LoginToBackend(Properties.Resources.ReasonToSendYourMails).Result;

                                            debugMsg += "\n - user logged in success : " + login.Success.ToString();
                                            if (login.Success)
                                            {
                                                // A successful login either creates the worker or
                                                // starts the existing one, but only when it is
                                                // neither busy nor already running.
                                                if (backgroundWorker == null)
                                                {
                                                    debugMsg += "\n - background worker is null";

                                                    backgroundWorker = new VellevioBackgroundWorker(this, OutlookApp.Application);

                                                    debugMsg += "\n - background worker is created";
                                                }
                                                else
                                                {
                                                    debugMsg += "\n - background worker info, busy : " + backgroundWorker.Worker.IsBusy.ToString() + ", running : " + backgroundWorker.Running.ToString();

                                                    if (!backgroundWorker.Worker.IsBusy && !backgroundWorker.Running)
                                                    {
                                                        debugMsg += "\n - background worker engage!";
                                                        backgroundWorker.Worker.RunWorkerAsync();
                                                    }
                                                }
                                            }
                                            else if(login.StatusCode.Equals(HttpStatusCode.Unauthorized) || login.StatusCode.Equals((HttpStatusCode) 488))
                                            {
                                                // Status 401 or 488 is treated as rejected
                                                // credentials: the session is marked logged out,
                                                // stored credentials are wiped and a login message
                                                // is shown.
                                                debugMsg += "\n - backend replied, unathorized : " + ((int)login.StatusCode).ToString();

                                                User.LoggedInToBackend = false;
                                                User.ClearRegistry();

                                                System.Windows.Forms.MessageBox.Show(Properties.Resources.InvalidCredentialsPleaseLogin, "Vellevio");
                                            }
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        EventLogger.Warning("AddinModule: Could not be send, EX=" + ex.Message);
                                    }
                                    finally
                                    {
                                        // The inspector's COM reference is released whether the
                                        // handling above succeeded, threw or returned early.
                                        if (inspector != null)
                                        {
                                            if (Marshal.IsComObject(inspector)) Marshal.ReleaseComObject(inspector);
                                        }
                                    }
                                }
                                else
                                {
                                    if (itm.Application.ActiveExplorer() != null)
                                    {
                                        // A flagged mail with no inspector while an explorer is
                                        // open has its send cancelled and nothing else done with
                                        // it.
                                        debugMsg += "\n - no inspector, only explorer. Totally not handled";
                                        e.Cancel = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            debugMsg += "\n - mailItem is NOT a vellevio mail";
                        }
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.Warning("AddinModule::ItemSend: Could not be send, maybe it was moved EX=" + ex.Message);
                }
                finally
                {
                    // The trace is logged even when the handling above threw, so it shows how far
                    // the send got.
                    EventLogger.Information("AddinModule::ItemSend: Status :" + debugMsg);

                    if (itm != null)
                    {
                        if (Marshal.IsComObject(itm)) Marshal.ReleaseComObject(itm);
                    }
                }
            }
        }

        private void AddinModule_OnSendMessage(object sender, ADXSendMessageEventArgs e)
        {
        }

        /// <summary>
        /// Persists the hide preference and applies it at once to every open compose and status
        /// form.
        /// </summary>
        private void AdxRibbonHideCheckBox_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            User.HideEncryptedMail = pressed;
            User.SaveToRegistry();

            for (int i = 0; i < adxOlFormsCollectionItem1.FormInstanceCount; i++)
            {
                var ev = adxOlFormsCollectionItem1.FormInstances(i) as VellevioComposeForm;
                if (ev != null)
                {
                    // Compose forms are hidden when the box is checked and expanded otherwise.
                    ev.RegionState = pressed ? ADXRegionState.rsHided : ADXRegionState.rsExpanded;
                    ev.Refresh();
                }
            }

            for (int i = 0; i < adxOlFormsCollectionItem2.FormInstanceCount; i++)
            {
                var ev = adxOlFormsCollectionItem2.FormInstances(i) as VellevioStatusForm;
                if (ev != null)
                {
                    // Each status form is first set to hidden, so an expand always passes through
                    // hidden before the final state is set.
                    ev.RegionState = ADXRegionState.rsHided;
                    ev.RegionState = pressed ? ADXRegionState.rsHided : ADXRegionState.rsExpanded;
                    ev.Refresh();
                }
            }
        }

        /// <summary>
        /// Handles the hidden login checkbox. Checking it logs in, or, when a session already
        /// exists, clears the session flag and unchecks the box. Unchecking it performs a full
        /// logout.
        /// </summary>
        private async void AdxRibbonLoginCheckBox_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            if (adxRibbonLoginCheckBox.Pressed)
            {
                if (!User.LoggedInToBackend)
                {
                    // A failed login leaves the box unchecked and the session flag false, so the
                    // UI matches the state.
                    var login = await LoginToBackend();
                    if (login.Success)
                    {
                        if (backgroundWorker == null)
                        {
                            backgroundWorker = new VellevioBackgroundWorker(this, OutlookApp.Application);
                        }
                    }
                    else
                    {
                        User.LoggedInToBackend = false;
                        adxRibbonLoginCheckBox.Pressed = false;
                    }
                }
                else
                {
                    User.LoggedInToBackend = false;
                    adxRibbonLoginCheckBox.Pressed = false;
                }
            }
            else
            {
                // Clear login
                User.ClearRegistry();
                // Logout wipes stored credentials, replaces User with a blank logged-out user and
                // persists that blank state.
                User = new VellevioUser() { LoggedInToBackend = false, SendAllMailsEncrypted = false };
                User.SaveToRegistry();

                adxRibbonLoginCheckBox.Pressed = false;
                adxRibbonSendAllMailsEncryptedCheckBox.Pressed = false;

                if (backgroundWorker != null && backgroundWorker.Worker != null)
                {
                    // The worker is asked to cancel. CancelAsync only sets a cancellation request
                    // that the worker's own loop has to observe.
                    backgroundWorker.Worker.CancelAsync();
                }
            }
        }

        /// <summary>
        /// On Outlook exit it warns about unread items left in the add-in's outbox subfolders,
        /// stops the background worker and stops the keep-alive timer. All exceptions are
        /// swallowed.
        /// </summary>
        private void AdxOutlookAppEvents1_Quit(object sender, EventArgs e)
        {
            try
            {
                if (folderOutbox != null)
                {
                    // Look for unsent mails
                    foreach (Folder folder in folderOutbox.Folders)
                    {
                        // Only subfolders with the add-in's outbox name are checked. Unlike
                        // InitUser, which counts every item, this counts only unread ones.
                        if (folder.Name.Equals(folderNameVellevioOut))
                        {
                            if (folder.Items.Restrict("[Unread]=true").Count > 0)
                            {
                                MessageBox.Show(Properties.Resources.UnsentMailsInOutboxText, "Vellevio");
                            }
                        }

                    }
                }

                if (backgroundWorker != null && backgroundWorker.Worker != null)
                {
                    // The worker is asked to cancel and is then disposed.
                    backgroundWorker.Worker.CancelAsync();
                    backgroundWorker.Worker.Dispose();
                }

                // Stopping the timer ends the five-minute keep-alive ticks.
                timerJwtKeepAlive.Stop();
            }
            catch { }
        }

        /// <summary>
        /// Shows a login form dialog, and tries to log the user in to the backend.
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        public async Task<Response> LoginToBackend(string reason = null)
        {
            // Shows the login dialog when no session or no stored credentials exist, and otherwise
            // revalidates the existing session. Failures and exceptions end in an unsuccessful
            // Response.
            try
            {
                // The optional reason text is handed to the form, which is built on each call.
                var loginForm = new UserLoginForm(reason);

                // The dialog is shown when either condition holds: no current session, or missing
                // stored login data.
                if (!User.LoggedInToBackend || User.IsLoginInformationMissing())
                {
                    // The form starts empty, on the email and password panel with focus in the
                    // email box and the passcode panel hidden.
                    loginForm.emailTextBox.Text = "";
                    loginForm.passwordTextBox.Text = "";
                    loginForm.passcodeTextBox.Text = "";

                    loginForm.passcodePanel.Visible = false;
                    loginForm.loginPanel.Visible = true;
                    loginForm.ActiveControl = loginForm.emailTextBox;

                    // ShowDialog blocks until the form closes. Only an OK result counts as a
                    // completed login.
                    var dl = loginForm.ShowDialog();
                    if (dl == System.Windows.Forms.DialogResult.OK)
                    {
                        loginForm.Hide();
                        // The background worker is created on the first successful login. An
                        // existing worker is reused.
                        if (backgroundWorker == null)
                        {
                            backgroundWorker = new VellevioBackgroundWorker(this, CurrentInstance.OutlookApp.Application);
                        }
                        loginForm.Close();

                        // Credentials are persisted and delivery options are requested without
                        // awaiting, so the result is returned before they arrive.
                        User.SaveToRegistry();
                        User.ApiCustomerDeliveryOptions();

                        // Success mirrors User.LoggedInToBackend after the dialog, so an OK result
                        // with no session still reports failure.
                        return new Response(User.LoggedInToBackend, 0, "The user logged into the backend servers");
                    }
                    else
                    {
                        return new Response(false, 1, "Could not login");
                    }
                }
                else
                {
                    // Maybe not needed to retrieve the details each time..
                    await User.KeepSessionAlive();

                    // With stored credentials, the refreshed session flag alone decides success,
                    // and no dialog is shown.
                    Response response = new Response(User.LoggedInToBackend, 0, "");

                    if (response.Success)
                    {
                        User.ApiCustomerDeliveryOptions();

                        return response;
                    }
                    else
                    {
                        // This resets the panels of a form that is never shown on this path.
                        loginForm.passcodePanel.Visible = false;
                        loginForm.loginPanel.Visible = true;
                        loginForm.ActiveControl = loginForm.emailTextBox;

                        // The failing-session branch falls through to the final return, which
                        // reports the failure, just as an exception does.
                        CurrentInstance.adxRibbonLoginCheckBox.Pressed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged and end in the failure Response below.
                Log("LoginToBackend Exp: " + ex.Message);
            }

            return new Response(false, 1, "Could not login");
        }

        private void AdxRibbonSendAllMailsEncryptedCheckBox_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Reads the ribbon checkbox's Pressed property instead of the pressed argument, then
            // persists the preference.
            User.SendAllMailsEncrypted = adxRibbonSendAllMailsEncryptedCheckBox.Pressed;
            User.SaveToRegistry();
        }

        /// <summary>
        /// Starts retrieval for notification mails that arrived in the cached inbox. Mails in other
        /// folders, and mails without the notification header, are ignored.
        /// </summary>
        private void ConvertVellevioMail(MailItem mailItem)
        {
            try
            {
                var folder = mailItem.Parent as MAPIFolder;
                // Compares the parent folder's entry id with the cached inbox id. If InitFolders
                // has not yet found an inbox, nothing is converted.
                if (folderInbox == null || folder.EntryID != folderInboxID)
                {
                    return;
                }

                // Check for notificationmail header
                string[] hdr = EncryptedMail.MailItemHeaders.Headers(mailItem, "X-Vellevio-Notification");
                // Only the first header value is used, even when the header appears more than
                // once.
                if(hdr.Length >= 1)
                {
                    bool shouldConvert = false;
                    // NewMailEx and selection changes can both reach the same mail. The id is
                    // claimed under the lock, so GetVellevioMail runs at most once per entry id
                    // for the life of the add-in. Ids are never removed from the list.
                    lock(convertingIds)
                    {
                        if(!convertingIds.Contains(mailItem.EntryID))
                        {
                            shouldConvert = true;
                            convertingIds.Add(mailItem.EntryID);
                        }
                    }

                    if(shouldConvert) {
                        // Line breaks and spaces are stripped before splitting on "/". A header "x
                        // / y / z" becomes "x/y/z", giving three fields of which y and z are
                        // passed on.
                        string[] fields = hdr[0].Replace("\r\n", "").Replace(" ","").Split('/');
                        // A header that does not split into exactly three fields is skipped, but
                        // its entry id stays claimed, so that mail is not tried again.
                        if (fields.Length == 3)
                        {
                            // ReceivedTime is passed along with the entry id and the two header
                            // fields.
                            CurrentInstance.User.GetVellevioMail(mailItem.EntryID, fields[1], fields[2], mailItem.ReceivedTime);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("AddinModule::convertVellevioMail Exp: " + ex.Message);
            }
        }

        /// <summary>
        /// Outlook delivers the new item ids as one comma-separated string. Each id is fetched,
        /// converted and released on its own.
        /// </summary>
        private void AdxOutlookAppEvents1_NewMailEx(object sender, string entryIDCollection)
        {
            var s = entryIDCollection.Split(',');
            foreach (var str in s)
            {
                MailItem m = null;
                try
                {
                    // The as-cast yields null for items that are not mail, such as meeting
                    // requests, and those are skipped.
                    m = CurrentInstance.OutlookApp.Session.GetItemFromID(str) as MailItem;
                    if (m != null)
                    {
                        ConvertVellevioMail(m);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // A failure on one id is ignored and the loop goes on to the next. The item is
                    // released either way.
                    if (m != null)
                    {
                        if (Marshal.IsComObject(m)) Marshal.ReleaseComObject(m);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the button that InitializeComponent hides. It shows the user's email and the
        /// assembly version in a modal dialog.
        /// </summary>
        private void AdxRibbonAboutButton_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            try
            {
                var dia = new AboutForm();
                dia.userId.Text = User.Email;
                // base.GetType() still returns the runtime type, so this is this add-in assembly's
                // version, not the pluginVersion constant.
                dia.addinVersion.Text = base.GetType().Assembly.GetName().Version.ToString();
                var result = dia.ShowDialog();
                if (result == DialogResult.OK)
                {
                    dia.Close();
                }
            }
            catch (Exception ex)
            {
                Log("AddinModule::AdxRibbonAboutButton_OnClick Exp: " + ex.Message);
            }
        }

        /// <summary>
        /// When an inline reply opens, the current compose form is told to show its encryption info
        /// for that mail.
        /// </summary>
        private void AdxOutlookAppEvents1_ExplorerInlineResponse(object sender, object itemObject)
        {
            Log("AddinModule::Event::ExplorerInlineResponse");
            try
            {
                _MailItem mailItem = itemObject as _MailItem;
                if (mailItem != null)
                {
                    VellevioComposeForm composeForm = adxOlFormsCollectionItem1.GetCurrentForm() as VellevioComposeForm;
                    if (composeForm != null)
                    {
                        composeForm.ShowEncryptedInfo(mailItem as MailItem);
                    }

                    // The mail's COM reference is released once the form has been updated.
                    if (Marshal.IsComObject(mailItem)) Marshal.ReleaseComObject(mailItem);
                }
            }
            catch (Exception ex)
            {
                Log("AddinModule::Event::ExplorerInlineResponse Exp: " + ex.Message);
            }
        }

        /// <summary>
        /// Hides the compose form's encryption info when the inline reply closes.
        /// </summary>
        private void AdxOutlookAppEvents1_ExplorerInlineResponseCloseEx(object sender, object sourceObject)
        {
            Log("AddinModule::Event::ExplorerInlineResponseCloseEx");
            try
            {
                VellevioComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(sourceObject) as VellevioComposeForm;
                if (composeForm != null)
                {
                    composeForm.HideEncryptedInfo();
                }
            }
            catch (Exception ex)
            {
                Log("AddinModule::Event::ExplorerInlineResponseCloseEx Exp: " + ex.Message);
            }
        }

        private void AdxOutlookAppEvents1_ExplorerActivate(object sender, object explorer)
        {
            // some emails are moved from inbox to deleted items automatically by some rule or by an outlook bug
            // so after that, anytime the current explorer is activatet then I'll test if encrypted mails from vellevio are here

            Log("AddinModule::Event::ExplorerActivate");

            // Explorer activation is ignored until a backend session exists.
            if (!User.LoggedInToBackend)
            {
                return;
            }

            try
            {
                if (explorer != null)
                {
                    // Only an explorer that has a compose form attached is passed on.
                    VellevioComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(explorer) as VellevioComposeForm;
                    if (composeForm != null)
                    {
                        composeForm.ActivateExplorer();
                    }
                }
            }
            catch (Exception ex)
            {
                Log("AddinModule::Event::ExplorerActivate Exp: " + ex.Message);
            }
        }

        /// <summary>
        /// On inspector activation for a mail, a compose form is attached if none exists yet, and
        /// then activated with that mail.
        /// </summary>
        private void AdxOutlookAppEvents1_InspectorActivate(object sender, object inspectorObj, string folderName)
        {
            Log("AddinModule::Event::InspectorActivate");

            if (!User.LoggedInToBackend)
            {
                return;
            }

            try
            {
                // A non-Inspector argument makes this line throw, and the catch logs the
                // exception.
                MailItem newMailItem = (inspectorObj as Inspector).CurrentItem as MailItem;
                if (newMailItem != null && inspectorObj != null)
                {
                    // ApplyTo creates the form for this inspector when none is attached yet, so
                    // the lookup is repeated after it.
                    var form = adxOlFormsCollectionItem1.GetForm(inspectorObj);
                    if (form == null)
                    {
                        adxOlFormsCollectionItem1.ApplyTo(inspectorObj);
                    }

                    form = adxOlFormsCollectionItem1.GetForm(inspectorObj);
                    if (form != null)
                    {
                        VellevioComposeForm composeForm = form as VellevioComposeForm;

                        if (composeForm != null)
                        {
                            composeForm.ActivateInspector(newMailItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("AddinModule::Event::InspectorActivate Exp: " + ex.Message);
            }
        }

        /// <summary>
        /// Activates the compose form for a newly opened mail inspector, if one is attached, and
        /// then releases the mail.
        /// </summary>
        private void AdxOutlookAppEvents1_NewInspector(object sender, object inspector, string folderName)
        {
            Log("AddinModule::Event::NewInspector");

            if (!User.LoggedInToBackend)
            {
                return;
            }

            try
            {
                // Items that are not mail produce null and are left alone.
                MailItem newMailItem = (inspector as Inspector).CurrentItem as MailItem;
                if (newMailItem != null)
                {
                    VellevioComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(inspector) as VellevioComposeForm;

                    if (composeForm != null)
                    {
                        composeForm.ActivateInspector(newMailItem);
                    }

                    if (Marshal.IsComObject(newMailItem)) Marshal.ReleaseComObject(newMailItem);
                }
            }
            catch (Exception ex)
            {
                Log("AddinModule::Event::NewInspector Exp: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposing the HotKeys objects releases the global key registrations.
        /// </summary>
        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
        {
            // Deregister hotkeys
            debugKey.Dispose();
            updateKey.Dispose();
        }

        private void AdxOutlookAppEvents1_ExplorerSelectionChange(object sender, object explorer)
        {
            // Acts only when logged in and when the last folder switch landed on the cached inbox.
            Log("AddinModule::Event::ExplorerSelectionChange");

            if (!User.LoggedInToBackend || !this.CurrentlyInInbox)
            {
                return;
            }

            try
            {
                if (explorer is Explorer explorerTmp)
                {
                    Selection sel = null;
                    try
                    {
                        // Reading Selection can throw in some explorer states. That failure leaves
                        // sel null and ends the handler quietly.
                        sel = explorerTmp.Selection;
                    }
                    catch { };
                    if (sel != null)
                    {
                        // Only a single selection is handled. Multi-selection is ignored and the
                        // selection object is still released.
                        if (sel.Count == 1)
                        {
                            // Selection is 1-based like other Outlook collections, so index 1 is
                            // the only item.
                            var selectedMailItem = sel[1] as MailItem;
                            if (selectedMailItem != null)
                            {
                                // Conversion runs before the form is told about the selected mail.
                                ConvertVellevioMail(selectedMailItem);

                                VellevioComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(explorer) as VellevioComposeForm;
                                if (composeForm != null)
                                {
                                    composeForm.NewMailSelected(selectedMailItem);
                                }

                                // The mail and the selection are released in order.
                                if (Marshal.IsComObject(selectedMailItem)) Marshal.ReleaseComObject(selectedMailItem);
                            }
                        }

                        if (Marshal.IsComObject(sel)) Marshal.ReleaseComObject(sel);
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.Error("AddinModule::Event::ExplorerSelectionChange Exp: " + ex.Message);
            }
        }

        private void AdxRibbonSupportButton_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Reuses the hotkey handler, passing null sender and arguments, which it never reads.
            DebugHotKeyPressed(null, null);
        }

        private void AdxRibbonUpdateButton_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Delegates through the hotkey handler to CheckUpdate(true), so the updater runs with
            // /checknow.
            UpdateHotKeyPressed(null, null);
        }

        /// <summary>
        /// A successful login ensures a background worker exists. A failure clears the session
        /// flag.
        /// </summary>
        private async void AdxRibbonLoginButton_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            var login = await LoginToBackend();
            if (login.Success)
            {
                if (backgroundWorker == null)
                {
                    backgroundWorker = new VellevioBackgroundWorker(this, OutlookApp.Application);
                }
            }
            else
            {
                User.LoggedInToBackend = false;
            }
        }

        /// <summary>
        /// Clears stored credentials and replaces User with a blank, persisted logged-out user.
        /// Unlike the hidden login checkbox, it leaves that checkbox's state alone.
        /// </summary>
        private void AdxRibbonLogoutButton_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Clear login
            User.ClearRegistry();
            User = new VellevioUser() { LoggedInToBackend = false, SendAllMailsEncrypted = false };
            User.SaveToRegistry();

            adxRibbonSendAllMailsEncryptedCheckBox.Pressed = false;

            if (backgroundWorker != null && backgroundWorker.Worker != null)
            {
                // Requests worker cancellation. The worker object itself is kept.
                backgroundWorker.Worker.CancelAsync();
            }
        }

        private void AdxRibbonButtonHelp_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            // Opens the help page in the system's default browser.
            System.Diagnostics.Process.Start("https://help.securemail.example");
        }

        private void AdxOutlookAppEvents1_InspectorClose(object sender, object inspector, string folderName)
        {
            // Lets the compose form attached to the closing inspector release its per-mail state.
            VellevioComposeForm composeForm = adxOlFormsCollectionItem1.GetForm(inspector) as VellevioComposeForm;
            if (composeForm != null)
            {
                composeForm.DeInit();
            }
        }

        /// <summary>
        /// Called by Outlook on each folder switch and once from InitFolders for the folder Outlook
        /// starts in. It recomputes both location flags.
        /// </summary>
        private void AdxOutlookAppEvents1_ExplorerFolderSwitch(object sender, object explorer)
        {
            Log("AddinModule::Event::ExplorerFolderSwitch");

            MAPIFolder newFolder = (explorer as Explorer).CurrentFolder;
            // Entry ids are compared as strings against the cached ids. With no current folder,
            // both flags become false.
            CurrentlyInInbox = newFolder != null && newFolder.EntryID == folderInboxID;
            CurrentlyInSent = newFolder != null && newFolder.EntryID == folderSentID;
        }

        /// <summary>
        /// Used as API_URL when the stored user has no URL.
        /// </summary>
        private const string defaultApiUrl = "https://api.securemail.example/api";
        /// <summary>
        /// Shown in the ribbon version label and exposed by PluginVersion.
        /// </summary>
        private const string pluginVersion = "1.3.52";
        /// <summary>
        /// Created lazily by InitUser, the login paths and ItemSend. Each checks for null first, so
        /// at most one worker is kept.
        /// </summary>
        public VellevioBackgroundWorker backgroundWorker;
        /// <summary>
        /// Returned and re-bound by RdoSession and first assigned at startup.
        /// </summary>
        Redemption.RDOSession rdoSession;

        /// <summary>
        /// The last MAPI object taken from Outlook's session and handed to Redemption.
        /// </summary>
        public object MAPIOBJECT;
        /// <summary>
        /// The four folders are set by InitFolders. ItemSend and the Quit and startup scans work on
        /// the outbox's subfolders.
        /// </summary>
        public Microsoft.Office.Interop.Outlook.MAPIFolder folderOutbox = null;
        public Microsoft.Office.Interop.Outlook.MAPIFolder folderInbox = null;
        public Microsoft.Office.Interop.Outlook.MAPIFolder folderSent = null;
        public Microsoft.Office.Interop.Outlook.MAPIFolder folderDeleted = null;
        /// <summary>
        /// Cached entry ids of the folders above. Handlers compare strings against them instead of
        /// touching the folder COM objects.
        /// </summary>
        public string folderOutboxID = null;
        public string folderInboxID = null;
        public string folderSentID = null;
        public string folderDeletedID = null;
        public Color unEncryptedColor = Color.FromArgb(255, 145, 152);
        public Color encryptedColor = Color.FromArgb(161, 221, 170);
        public Color textColor = Color.Black;
        /// <summary>
        /// Replaced in the constructor by the localized resource value.
        /// </summary>
        public string folderNameVellevioOut = "Vellevio";

        private IContainer components;
        private ADXOutlookAppEvents adxOutlookAppEvents1;
        public ADXOlFormsCollectionItem adxOlFormsCollectionItem1;
        public ADXOlFormsCollectionItem adxOlFormsCollectionItem2;
        public ADXRibbonTab adxRibbonTab1;
        public ADXRibbonGroup adxRibbonGroup1;
        public ADXRibbonCheckBox adxRibbonHideCheckBox;
        public ADXRibbonCheckBox adxRibbonLoginCheckBox;
        public ADXRibbonCheckBox adxRibbonSendAllMailsEncryptedCheckBox;
        public ADXOlFormsManager adxOlFormsManager1;
        private ADXRibbonGroup adxRibbonGroup2;
        private ADXRibbonButton adxRibbonButton1;
        private ADXRibbonGroup adxRibbonGroup3;
        public ADXRibbonButton adxRibbonLoginButton;
        private ADXRibbonButton adxRibbonSupportButton;
        private ADXRibbonButton adxRibbonUpdateButton;
        public ADXRibbonButton adxRibbonLogoutButton;
        private ImageList imageList1;
        private ADXRibbonButton adxRibbonButtonHelp;
        private ADXRibbonGroup adxRibbonAbout;
        public ADXRibbonLabel adxRibbonLabelVersion;
        public ADXRibbonLabel adxRibbonLabelUser;

        #region Component Designer generated code
        /// <summary>
        /// Standard designer disposal: on explicit disposal, disposing the container disposes every
        /// component created in InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built setup. It puts the compose form in the explorer's top pane and in the
        /// compose inspector's right pane, the status form in the bottom pane and the read
        /// inspector's left pane, builds the ribbon tab, groups and controls, and wires every
        /// handler above to its Outlook and module event.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AddinModule));
            this.adxOlFormsManager1 = new ADXOlFormsManager(this.components);
            this.adxOlFormsCollectionItem1 = new ADXOlFormsCollectionItem(this.components);
            this.adxOlFormsCollectionItem2 = new ADXOlFormsCollectionItem(this.components);
            this.adxRibbonTab1 = new ADXRibbonTab(this.components);
            this.adxRibbonGroup3 = new ADXRibbonGroup(this.components);
            this.adxRibbonLoginButton = new ADXRibbonButton(this.components);
            this.imageList1 = new ImageList(this.components);
            this.adxRibbonLogoutButton = new ADXRibbonButton(this.components);
            this.adxRibbonGroup1 = new ADXRibbonGroup(this.components);
            this.adxRibbonLoginCheckBox = new ADXRibbonCheckBox(this.components);
            this.adxRibbonHideCheckBox = new ADXRibbonCheckBox(this.components);
            this.adxRibbonSendAllMailsEncryptedCheckBox = new ADXRibbonCheckBox(this.components);
            this.adxRibbonGroup2 = new ADXRibbonGroup(this.components);
            this.adxRibbonButtonHelp = new ADXRibbonButton(this.components);
            this.adxRibbonSupportButton = new ADXRibbonButton(this.components);
            this.adxRibbonUpdateButton = new ADXRibbonButton(this.components);
            this.adxRibbonAbout = new ADXRibbonGroup(this.components);
            this.adxRibbonButton1 = new ADXRibbonButton(this.components);
            this.adxRibbonLabelVersion = new ADXRibbonLabel(this.components);
            this.adxRibbonLabelUser = new ADXRibbonLabel(this.components);
            this.adxOutlookAppEvents1 = new ADXOutlookAppEvents(this.components);
            // 
            // adxOlFormsManager1
            // 
            this.adxOlFormsManager1.Items.Add(this.adxOlFormsCollectionItem1);
            this.adxOlFormsManager1.Items.Add(this.adxOlFormsCollectionItem2);
            this.adxOlFormsManager1.OnInitialize += new ADXOlFormsManager.OnComponentInitialize_EventHandler(this.AdxOlFormsManager1_OnInitialize);
            this.adxOlFormsManager1.SetOwner(this);
            // 
            // adxOlFormsCollectionItem1
            // 
            this.adxOlFormsCollectionItem1.Cached = ADXOlCachingStrategy.OneInstanceForAllFolders;
            this.adxOlFormsCollectionItem1.ExplorerAllowedDropRegions = ADXOlExplorerAllowedDropRegions.TopNavigationPane;
            this.adxOlFormsCollectionItem1.ExplorerItemTypes = ADXOlExplorerItemTypes.olMailItem;
            this.adxOlFormsCollectionItem1.ExplorerLayout = ADXOlExplorerLayout.TopNavigationPane;
            this.adxOlFormsCollectionItem1.FormClassName = "Vellevio.VellevioComposeForm";
            this.adxOlFormsCollectionItem1.InspectorAllowedDropRegions = ADXOlInspectorAllowedDropRegions.RightSubpane;
            this.adxOlFormsCollectionItem1.InspectorItemTypes = ADXOlInspectorItemTypes.olMail;
            this.adxOlFormsCollectionItem1.InspectorLayout = ADXOlInspectorLayout.RightSubpane;
            this.adxOlFormsCollectionItem1.InspectorMode = ADXOlInspectorMode.Compose;
            this.adxOlFormsCollectionItem1.RegionBorder = ADXRegionBorderStyle.None;
            this.adxOlFormsCollectionItem1.Splitter = ADXOlSplitterBehavior.None;
            // 
            // adxOlFormsCollectionItem2
            // 
            this.adxOlFormsCollectionItem2.Cached = ADXOlCachingStrategy.OneInstanceForAllFolders;
            this.adxOlFormsCollectionItem2.ExplorerAllowedDropRegions = ADXOlExplorerAllowedDropRegions.BottomNavigationPane;
            this.adxOlFormsCollectionItem2.ExplorerItemTypes = ADXOlExplorerItemTypes.olMailItem;
            this.adxOlFormsCollectionItem2.ExplorerLayout = ADXOlExplorerLayout.BottomNavigationPane;
            this.adxOlFormsCollectionItem2.FormClassName = "Vellevio.VellevioStatusForm";
            this.adxOlFormsCollectionItem2.InspectorAllowedDropRegions = ADXOlInspectorAllowedDropRegions.LeftSubpane;
            this.adxOlFormsCollectionItem2.InspectorItemTypes = ADXOlInspectorItemTypes.olMail;
            this.adxOlFormsCollectionItem2.InspectorLayout = ADXOlInspectorLayout.LeftSubpane;
            this.adxOlFormsCollectionItem2.InspectorMode = ADXOlInspectorMode.Read;
            this.adxOlFormsCollectionItem2.RegionBorder = ADXRegionBorderStyle.None;
            this.adxOlFormsCollectionItem2.Splitter = ADXOlSplitterBehavior.None;
            // 
            // adxRibbonTab1
            // 
            resources.ApplyResources(this.adxRibbonTab1, "adxRibbonTab1");
            this.adxRibbonTab1.Controls.Add(this.adxRibbonGroup3);
            this.adxRibbonTab1.Controls.Add(this.adxRibbonGroup1);
            this.adxRibbonTab1.Controls.Add(this.adxRibbonGroup2);
            this.adxRibbonTab1.Controls.Add(this.adxRibbonAbout);
            this.adxRibbonTab1.Id = "adxRibbonTab_cd31f156675045ab9ed418d7a87e9217";
            this.adxRibbonTab1.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonGroup3
            // 
            resources.ApplyResources(this.adxRibbonGroup3, "adxRibbonGroup3");
            this.adxRibbonGroup3.Controls.Add(this.adxRibbonLoginButton);
            this.adxRibbonGroup3.Controls.Add(this.adxRibbonLogoutButton);
            this.adxRibbonGroup3.Id = "adxRibbonGroup_420c313985274f5b97daf439af6a1e52";
            this.adxRibbonGroup3.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGroup3.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonLoginButton
            // 
            resources.ApplyResources(this.adxRibbonLoginButton, "adxRibbonLoginButton");
            this.adxRibbonLoginButton.Id = "adxRibbonButton_c6b8e8a27a46495a8dde5ce9c8dcafe5";
            this.adxRibbonLoginButton.Image = 1;
            this.adxRibbonLoginButton.ImageList = this.imageList1;
            this.adxRibbonLoginButton.ImageTransparentColor = Color.Transparent;
            this.adxRibbonLoginButton.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonLoginButton.Size = ADXRibbonXControlSize.Large;
            this.adxRibbonLoginButton.OnClick += new ADXRibbonOnAction_EventHandler(this.AdxRibbonLoginButton_OnClick);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
            this.imageList1.TransparentColor = Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "logo_vellevio_key_small.png");
            this.imageList1.Images.SetKeyName(1, "logo_vellevio_key_black_small.png");
            // 
            // adxRibbonLogoutButton
            // 
            resources.ApplyResources(this.adxRibbonLogoutButton, "adxRibbonLogoutButton");
            this.adxRibbonLogoutButton.Id = "adxRibbonButton_5620a570b06c42ba99d0afd447095b5a";
            this.adxRibbonLogoutButton.Image = 0;
            this.adxRibbonLogoutButton.ImageList = this.imageList1;
            this.adxRibbonLogoutButton.ImageTransparentColor = Color.Transparent;
            this.adxRibbonLogoutButton.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonLogoutButton.Size = ADXRibbonXControlSize.Large;
            this.adxRibbonLogoutButton.OnClick += new ADXRibbonOnAction_EventHandler(this.AdxRibbonLogoutButton_OnClick);
            // 
            // adxRibbonGroup1
            // 
            resources.ApplyResources(this.adxRibbonGroup1, "adxRibbonGroup1");
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonLoginCheckBox);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonHideCheckBox);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonSendAllMailsEncryptedCheckBox);
            this.adxRibbonGroup1.Id = "adxRibbonGroup_15731e0451b5441f858bcce02349c786";
            this.adxRibbonGroup1.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGroup1.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonLoginCheckBox
            // 
            resources.ApplyResources(this.adxRibbonLoginCheckBox, "adxRibbonLoginCheckBox");
            this.adxRibbonLoginCheckBox.Id = "adxRibbonCheckBox_bb5e05d8ae1f4a0d81a85e6be7463bd8";
            this.adxRibbonLoginCheckBox.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonLoginCheckBox.Visible = false;
            this.adxRibbonLoginCheckBox.OnClick += new ADXRibbonOnAction_EventHandler(this.AdxRibbonLoginCheckBox_OnClick);
            // 
            // adxRibbonHideCheckBox
            // 
            resources.ApplyResources(this.adxRibbonHideCheckBox, "adxRibbonHideCheckBox");
            this.adxRibbonHideCheckBox.Id = "adxRibbonCheckBox_0fefb715c332462a9a679cffb7977f5c";
            this.adxRibbonHideCheckBox.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonHideCheckBox.OnClick += new ADXRibbonOnAction_EventHandler(this.AdxRibbonHideCheckBox_OnClick);
            // 
            // adxRibbonSendAllMailsEncryptedCheckBox
            // 
            resources.ApplyResources(this.adxRibbonSendAllMailsEncryptedCheckBox, "adxRibbonSendAllMailsEncryptedCheckBox");
            this.adxRibbonSendAllMailsEncryptedCheckBox.Id = "adxRibbonCheckBox_2b0eaea6c06c40fa87b11ff83ae7ac1f";
            this.adxRibbonSendAllMailsEncryptedCheckBox.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonSendAllMailsEncryptedCheckBox.OnClick += new ADXRibbonOnAction_EventHandler(this.AdxRibbonSendAllMailsEncryptedCheckBox_OnClick);
            // 
            // adxRibbonGroup2
            // 
            resources.ApplyResources(this.adxRibbonGroup2, "adxRibbonGroup2");
            this.adxRibbonGroup2.Controls.Add(this.adxRibbonButtonHelp);
            this.adxRibbonGroup2.Controls.Add(this.adxRibbonSupportButton);
            this.adxRibbonGroup2.Controls.Add(this.adxRibbonUpdateButton);
            this.adxRibbonGroup2.Id = "adxRibbonGroup_23efd5a3bfe7490ea6c67a672329ed81";
            this.adxRibbonGroup2.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGroup2.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButtonHelp
            // 
            resources.ApplyResources(this.adxRibbonButtonHelp, "adxRibbonButtonHelp");
            this.adxRibbonButtonHelp.Id = "adxRibbonButton_5ca7560dc740434089390d8bd3ca6533";
            this.adxRibbonButtonHelp.ImageMso = "Help";
            this.adxRibbonButtonHelp.ImageTransparentColor = Color.Transparent;
            this.adxRibbonButtonHelp.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButtonHelp.OnClick += new ADXRibbonOnAction_EventHandler(this.AdxRibbonButtonHelp_OnClick);
            // 
            // adxRibbonSupportButton
            // 
            resources.ApplyResources(this.adxRibbonSupportButton, "adxRibbonSupportButton");
            this.adxRibbonSupportButton.Id = "adxRibbonButton_0e4b08c6c0d341c4b086c21e2ca3cfdb";
            this.adxRibbonSupportButton.ImageMso = "NewMessageToAttendees";
            this.adxRibbonSupportButton.ImageTransparentColor = Color.Transparent;
            this.adxRibbonSupportButton.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonSupportButton.OnClick += new ADXRibbonOnAction_EventHandler(this.AdxRibbonSupportButton_OnClick);
            // 
            // adxRibbonUpdateButton
            // 
            resources.ApplyResources(this.adxRibbonUpdateButton, "adxRibbonUpdateButton");
            this.adxRibbonUpdateButton.Id = "adxRibbonButton_35ae18d547af42bdb3ce7cab4de08af8";
            this.adxRibbonUpdateButton.ImageMso = "FileFind";
            this.adxRibbonUpdateButton.ImageTransparentColor = Color.Transparent;
            this.adxRibbonUpdateButton.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonUpdateButton.OnClick += new ADXRibbonOnAction_EventHandler(this.AdxRibbonUpdateButton_OnClick);
            // 
            // adxRibbonAbout
            // 
            resources.ApplyResources(this.adxRibbonAbout, "adxRibbonAbout");
            this.adxRibbonAbout.Controls.Add(this.adxRibbonButton1);
            this.adxRibbonAbout.Controls.Add(this.adxRibbonLabelVersion);
            this.adxRibbonAbout.Controls.Add(this.adxRibbonLabelUser);
            this.adxRibbonAbout.Id = "adxRibbonGroup_0cdb44fce5054b739270cc12ff2c3f7d";
            this.adxRibbonAbout.ImageTransparentColor = Color.Transparent;
            this.adxRibbonAbout.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButton1
            // 
            resources.ApplyResources(this.adxRibbonButton1, "adxRibbonButton1");
            this.adxRibbonButton1.Id = "adxRibbonButton_a8409d25205348608601772c411a7cfb";
            this.adxRibbonButton1.ImageMso = "Info";
            this.adxRibbonButton1.ImageTransparentColor = Color.Transparent;
            this.adxRibbonButton1.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton1.Visible = false;
            this.adxRibbonButton1.OnClick += new ADXRibbonOnAction_EventHandler(this.AdxRibbonAboutButton_OnClick);
            // 
            // adxRibbonLabelVersion
            // 
            resources.ApplyResources(this.adxRibbonLabelVersion, "adxRibbonLabelVersion");
            this.adxRibbonLabelVersion.Id = "adxRibbonLabel_9e0ab7084784487ea1aa6cece5b1063e";
            this.adxRibbonLabelVersion.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonLabelUser
            // 
            this.adxRibbonLabelUser.Id = "adxRibbonLabel_84a213083ea84976a3597902b63a78c5";
            this.adxRibbonLabelUser.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
            // 
            // adxOutlookAppEvents1
            // 
            this.adxOutlookAppEvents1.ItemSend += new ADXOlItemSend_EventHandler(this.AdxOutlookAppEvents1_ItemSend);
            this.adxOutlookAppEvents1.Quit += new EventHandler(this.AdxOutlookAppEvents1_Quit);
            this.adxOutlookAppEvents1.NewInspector += new ADXOlInspector_EventHandler(this.AdxOutlookAppEvents1_NewInspector);
            this.adxOutlookAppEvents1.InspectorActivate += new ADXOlInspector_EventHandler(this.AdxOutlookAppEvents1_InspectorActivate);
            this.adxOutlookAppEvents1.InspectorClose += new ADXOlInspector_EventHandler(this.AdxOutlookAppEvents1_InspectorClose);
            this.adxOutlookAppEvents1.ExplorerActivate += new ADXOlExplorer_EventHandler(this.AdxOutlookAppEvents1_ExplorerActivate);
            this.adxOutlookAppEvents1.ExplorerFolderSwitch += new ADXOlExplorer_EventHandler(this.AdxOutlookAppEvents1_ExplorerFolderSwitch);
            this.adxOutlookAppEvents1.ExplorerSelectionChange += new ADXOlExplorer_EventHandler(this.AdxOutlookAppEvents1_ExplorerSelectionChange);
            this.adxOutlookAppEvents1.NewMailEx += new ADXOlNewMailEx_EventHandler(this.AdxOutlookAppEvents1_NewMailEx);
            this.adxOutlookAppEvents1.ExplorerInlineResponse += new ADXOlExplorerInlineResponse_EventHandler(this.AdxOutlookAppEvents1_ExplorerInlineResponse);
            this.adxOutlookAppEvents1.ExplorerInlineResponseCloseEx += new ADXOlExplorerInlineResponseCloseEx_EventHandler(this.AdxOutlookAppEvents1_ExplorerInlineResponseCloseEx);
            // 
            // AddinModule
            // 
            resources.ApplyResources(this, "$this");
            this.PageType = "Vellevio.VellevioPropertyPage";
            this.RegisterForAllUsers = true;
            this.SupportedApps = ADXOfficeHostApp.ohaOutlook;
            this.AddinStartupComplete += new ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
            this.AddinBeginShutdown += new ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);
            this.OnSendMessage += new ADXSendMessage_EventHandler(this.AddinModule_OnSendMessage);
        }
        #endregion
    }
}
