// One test per job the add-in does, each driven as a user does through the add-in joined to the Outlook stand-in.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using static Vellevio.Tests.H;

namespace Vellevio.Tests
{
    /// <summary>
    /// Each test drives one feature through ribbon clicks, dialogs and mails against a fresh
    /// Outlook. The using block disposes it, which stops the API server and deletes the temporary
    /// profile folder.
    /// </summary>
    public class Jobs
    {
        [Fact]
        public void StartUp_MarksTheTabAndAsksToSignInForQueuedMail()
        {
            // localhost makes the registry's API URL use the name localhost instead of the
            // loopback IP. before runs after the store opens and before the add-in loads, so a
            // queued mail is already waiting when start-up runs.
            using (var o = new Outlook(localhost: true, before: LeaveQueuedMail))
            {
                // Start-up shows this message and then opens the sign-in dialog itself, so
                // CompleteSignIn is called without a ribbon click.
                Assert.Equal(Res("UnsentMailsInOutboxTextPleaseLogon"), Dialogs.MessageBox());
                o.CompleteSignIn(Alice, "alice-pw");
                // With the localhost URL, the tab caption carries a [DEV] prefix.
                Assert.Equal("[DEV]Vellevio", o.Module.adxRibbonTab1.Caption);
                // Neither hotkey can be registered here; the test expects both failures to be
                // logged and start-up to carry on.
                Assert.Contains("Couldn't create Support HotKey", o.Module.ReadLog());
                Assert.Contains("Couldn't create Update HotKey", o.Module.ReadLog());
                Assert.False(o.Ribbon<ADXRibbonButton>("adxRibbonUpdateButton").Visible);
            }
        }

        [Fact]
        public void SignIn_StoresEncryptedTokensAndShowsSignOut()
        {
            using (var o = new Outlook())
            {
                // With the API unreachable the sign-in says so and keeps what was entered.
                o.Api.Stop();
                // Only posted; the dialog is then found among the open forms.
                o.Click("adxRibbonLoginButton");
                var form = Dialogs.Wait<UserLoginForm>();
                Dialogs.On(form, () =>
                {
                    form.emailTextBox.Text = Alice;
                    form.passwordTextBox.Text = "alice-pw";
                    Click(Field<Button>(form, "loginButton"));
                });
                // The failed call reports the ErrorUserLogin text followed by [API 1]. Answering
                // it returns the form to the sign-in panel with the password box emptied.
                Assert.Equal(Res("ErrorUserLogin") + " [API 1]", Dialogs.MessageBox());
                Ui.Until(() => form.loginPanel.Visible && form.passwordTextBox.Text == "", "back on the sign-in panel");
                // The password was stored before the failing call and is kept. Secret decrypts the
                // registry value with the user's SID, as the add-in does.
                Assert.Equal("alice-pw", o.Secret("data2"));

                // The API restarts on the same port. The dialog is still open, so CompleteSignIn
                // carries on in it without another ribbon click.
                o.Api.Start();
                o.CompleteSignIn(Alice, "alice-pw");
                Assert.Equal("User: " + Alice, o.Module.adxRibbonLabelUser.Caption);
                Assert.True(o.Module.adxRibbonLabelUser.Visible);
                // data1 to data3 hold the email, the password and the long-lived token.
                Assert.Equal(Alice, o.Secret("data1"));
                Assert.Equal("alice-pw", o.Secret("data2"));
                Assert.Equal("alice-long-lived-token", o.Secret("data3"));
                // The raw registry value is not the password itself, so it is stored encrypted.
                Assert.NotEqual("alice-pw", Reg("data2"));
                // data4 holds a JWT whose kind claim is access; data5 only has to exist.
                var jwt = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(o.Secret("data4"));
                Assert.Equal("access", jwt.Payload["kind"]);
                Assert.NotNull(o.Secret("data5"));
            }
        }

        [Fact]
        public void SignOut_ClearsTheStoredLoginAndTheRibbon()
        {
            using (var o = new Outlook())
            {
                o.SignIn(Alice, "alice-pw");
                // The check box is turned on so that the sign-out can be seen turning it off and
                // saving False.
                o.Check("adxRibbonSendAllMailsEncryptedCheckBox", true);
                // Click is only posted; the next line waits for the Sign in button to come back.
                o.Click("adxRibbonLogoutButton");
                Ui.Until(() => o.Module.adxRibbonLoginButton.Visible, "Sign in shown");
                Assert.False(o.Module.adxRibbonLogoutButton.Visible);
                Assert.False(o.Module.adxRibbonLabelUser.Visible);
                Assert.False(o.Module.adxRibbonSendAllMailsEncryptedCheckBox.Pressed);
                Assert.False(o.Module.User.LoggedInToBackend);
                // Each stored login value, data1 to data5, is deleted rather than emptied.
                foreach (var n in new[] { "data1", "data2", "data3", "data4", "data5" }) Assert.Null(Reg(n));
                Assert.Equal("False", Reg("SendAllMailsEncrypted")?.ToString());
            }
        }

        [Fact]
        public void HidePanes_SavesTheChoiceAndHidesEveryRegion()
        {
            using (var o = new Outlook())
            {
                o.SignIn(Alice, "alice-pw");
                // One compose inspector is open beside the explorer.
                var compose = o.Compose(NewMail(o.App, Bob, "Draft"));
                var forms = Ui.Run(() => new[] { o.Module.adxOlFormsCollectionItem1, o.Module.adxOlFormsCollectionItem2 }
                    .SelectMany(i => Enumerable.Range(0, i.FormInstanceCount).Select(i.FormInstances)).ToList());
                // Every form instance of both forms collections, read on the UI thread: three in
                // all with this explorer and this one compose window.
                Assert.Equal(3, forms.Count);
                // Check runs and waits on the UI thread, so the registry value and region states
                // are already updated when it returns.
                o.Check("adxRibbonHideCheckBox", true);
                Assert.Equal("True", Reg("HideEncryptedMail")?.ToString());
                // Every region is hidden, the compose region included.
                Assert.All(forms, f => Assert.Equal(ADXRegionState.rsHided, f.RegionState));
                o.Check("adxRibbonHideCheckBox", false);
                Assert.Equal("False", Reg("HideEncryptedMail")?.ToString());
                // Unticking writes False and expands each region again.
                Assert.All(forms, f => Assert.Equal(ADXRegionState.rsExpanded, f.RegionState));
                // Only the mail being written shows its region; the Inbox shows neither an empty compose region nor a status pane.
                Assert.Same(compose, Assert.Single(Ui.Run(() => forms.Where(f => f.Visible).ToList())));
            }
        }

        [Fact]
        public void SendAllEncrypted_SavesTheChoiceAndNewMailsStartEncrypted()
        {
            using (var o = new Outlook())
            {
                o.SignIn(Alice, "alice-pw");
                o.Check("adxRibbonSendAllMailsEncryptedCheckBox", true);
                // The choice is saved to the registry as the string True.
                Assert.Equal("True", Reg("SendAllMailsEncrypted")?.ToString());
                var mail = NewMail(o.App, Bob, "Plans");
                var region = o.Compose(mail);
                // Opening the compose window marks the new mail VellevioMail, and the region's
                // button shows the send-encrypted text.
                Assert.Equal(true, Prop(mail, "VellevioMail"));
                Assert.Equal(Res("ButtonSendEncryptedText"), Ui.Run(() => Field<Button>(region, "encryptButton").Text));
            }
        }

        [Fact]
        public void ComposeRegion_WarnsOfRecipientsThatCantReceiveAndSendsWhenIgnored()
        {
            using (var o = new Outlook())
            {
                o.SignIn(Alice, "alice-pw");
                // Two recipients separated by "; "; only the first should be listed as unable to
                // receive.
                var mail = NewMail(o.App, "carol@gamma.test; " + Bob, "Offer");
                var region = o.Compose(mail);
                // The recipient check does not finish at once, so the label is polled until it
                // holds exactly the first address.
                Ui.Until(() => Field<Label>(region, "recipientsLabel").Text == "carol@gamma.test", "carol listed as unable to receive");
                // The region's encrypt button marks the mail for encryption.
                Ui.Run(() => Click(Field<Button>(region, "encryptButton")));
                Assert.Equal(true, Prop(mail, "VellevioMail"));
                Ui.Run(() =>
                {
                    var box = Field<ComboBox>(region, "deliveryComboBox");
                    // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so
                    // the handler that a user's pick runs is invoked by reflection; index 1 gives
                    // the queues value notification.
                    box.SelectedIndex = 1;
                    typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(box, new object[] { EventArgs.Empty });
                });
                Assert.Equal("notification", Prop(mail, "VellevioQueues"));
                // The first send is held back: the cant label shows and no queue folder is made,
                // because one recipient can't receive.
                Ui.Run(() => mail.Send());
                Assert.True(Ui.Run(() => Field<Label>(region, "cantLabel").Visible));
                Assert.Null(Queue(o.App));
                // Ticking the ignore box lets the second send queue the mail, titled by the chosen
                // delivery.
                Ui.Run(() => Field<CheckBox>(region, "ignoreDeliveryCheckBox").Checked = true);
                Ui.Run(() => mail.Send());
                var queued = Mails(Queue(o.App)).Single();
                Assert.Equal("Offer", queued.Subject);
                Assert.Equal("Notification only", Prop(queued, "VellevioTitle"));
            }
        }

        [Fact]
        public void SendEncrypted_QueuesTheMailInTheVellevioOutbox()
        {
            using (var o = new Outlook())
            {
                o.SignIn(Alice, "alice-pw");
                o.Check("adxRibbonSendAllMailsEncryptedCheckBox", true);
                var mail = NewMail(o.App, Bob, "Minutes");
                o.Compose(mail);
                // Signed in, so the send needs no dialog and can be run and waited for.
                Ui.Run(() => mail.Send());
                Assert.NotNull(Queue(o.App));
                var queued = Mails(Queue(o.App)).Single();
                Assert.Equal("Minutes", queued.Subject);
                Assert.Equal(true, Prop(queued, "VellevioQueued"));
                Assert.Equal(false, Prop(queued, "VellevioSent"));
                // The queued copy is unread and the compose inspector has closed; nothing went to
                // Sent Items or through the mail drop.
                Assert.True(queued.UnRead);
                Assert.False(((InspectorClass)mail.GetInspector).IsOpen);
                Assert.Empty(Mails(Folder(o.App, OlDefaultFolders.olFolderSentMail)));
                Assert.Empty(Directory.GetFiles(o.Drop));
            }
        }

        [Fact]
        public void BackgroundUpload_SendsQueuedMailAndFilesItInSentItems()
        {
            using (var o = new Outlook())
            {
                o.SignIn(Alice, "alice-pw");
                o.Check("adxRibbonSendAllMailsEncryptedCheckBox", true);
                var mail = NewMail(o.App, Bob, "Figures");
                // A real file in the profile folder, attached before the compose window opens.
                var file = Path.Combine(o.Dir, "figures.txt");
                File.WriteAllText(file, "1,2,3");
                mail.Attachments.Add(file);
                o.Compose(mail);
                Ui.Run(() => mail.Send());
                // The background worker runs on its timer, so Sent Items is polled for up to 40 s;
                // SingleOrDefault gives null while the folder is empty.
                var sent = Ui.Until(() => Mails(Folder(o.App, OlDefaultFolders.olFolderSentMail)).SingleOrDefault(), "the mail in Sent Items", 40000);
                var message = o.Api.Messages.Single();
                // The Sent Items copy carries the API message's token and is marked sent.
                Assert.Equal(message.Token, Prop(sent, "VellevioToken"));
                Assert.Equal(true, Prop(sent, "VellevioSent"));
                Assert.Equal("Figures", sent.Subject);
                // The copy in Sent Items is saved before the queued original is deleted.
                Ui.Until(() => Mails(Queue(o.App)).Count == 0, "the queue emptied");
                Assert.True(message.Sent);
                Assert.Equal(Bob, message.Recipients.Single().Email);
                // Part type 2 holds each file and type 1 holds the HTML body, just as the Sender
                // helper sends body.html as type 1.
                Assert.Equal("1,2,3", System.Text.Encoding.UTF8.GetString(message.Parts.Single(p => p.Type == 2 && p.FileName == "figures.txt").Data));
                Assert.Contains("Figures", System.Text.Encoding.UTF8.GetString(message.Parts.Single(p => p.Type == 1).Data));

                // An upload slower than the poll interval: no tick starts a second run while the first still uploads.
                var sync = typeof(VellevioApiStandIn.ApiServer).GetField("sync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o.Api);
                System.Threading.Monitor.Enter(sync);
                try
                {
                    // A 200 ms timer interval lets about ten ticks fall within the 2 s wait below.
                    Ui.Run(() => o.Module.backgroundWorker.timer.Interval = 200);
                    foreach (var subject in new[] { "Slow 1", "Slow 2" })
                    {
                        var slow = NewMail(o.App, Bob, subject);
                        o.Compose(slow);
                        Ui.Run(() => slow.Send());
                    }
                    // A queued mail counts as taken once VellevioQueued turns false; a mail
                    // without that property gives null and is not counted.
                    int Taken() => Mails(Queue(o.App)).Count(m => Prop(m, "VellevioQueued") as bool? == false);
                    Ui.Until(() => Taken() == 1, "the first upload under way");
                    System.Threading.Thread.Sleep(2000);
                    // Still only one taken after 2 s of ticks: the second mail waits for the first
                    // run to end.
                    Assert.Equal(1, Ui.Run(Taken));
                }
                finally { System.Threading.Monitor.Exit(sync); }
                // Once the lock is released, both slow mails go out: three mails in Sent Items,
                // reaching the API in queue order.
                Ui.Until(() => Mails(Folder(o.App, OlDefaultFolders.olFolderSentMail)).Count == 3, "both in Sent Items", 40000);
                Assert.Equal(new[] { "Figures", "Slow 1", "Slow 2" }, o.Api.Messages.Select(m => m.Subject));
            }
        }

        [Fact]
        public void ReceiveEncrypted_RebuildsTheMailInTheInbox()
        {
            // The profile's account is the recipient's, so the add-in signs in as that user.
            using (var o = new Outlook(Bob))
            {
                // Sent through the API as the other user; its recipient token and key build the
                // damaged notice below.
                var cut = Sender.Send(o.Api, Alice, "alice-pw", Bob, "Cut", "<p>Cut</p>", "cert");
                o.SignIn(Bob, "bob-pw");
                // A notification whose key was cut short: nothing can be fetched, so it stays in the Inbox.
                var damaged = Ui.Run(() => Receive(o.App, o.Drop, Bob, "X-Vellevio-Notification: " + cut.Id + "/" + cut.Recipients[0].MessageToken + "/" + cut.Recipients[0].Key.Substring(0, 8) + "\r\n"));
                // A message for the notification queue, with one file and one image that the body
                // refers to by bare file name.
                Sender.Send(o.Api, Alice, "alice-pw", Bob, "Contract", "<p>Dear Bob</p><img src=\"logo.png\">", "notification",
                    ("terms.txt", "the terms", ""), ("logo.png", "PNG", ""));
                // SendAndReceive imports the drop's files into the Inbox, the Contract
                // notification among them.
                Ui.Run(() => o.App.SendAndReceive());
                // Rebuilding moves the notification to Deleted Items and puts the fetched mail in
                // the Inbox.
                var deleted = Ui.Until(() => Mails(Folder(o.App, OlDefaultFolders.olFolderDeletedItems)).SingleOrDefault(), "the notification in Deleted Items");
                Assert.Equal("Contract", deleted.Subject);
                var inbox = Mails(Folder(o.App, OlDefaultFolders.olFolderInbox));
                // Two Inbox mails: the damaged notice, left in place, and the rebuilt Contract.
                Assert.Equal(2, inbox.Count);
                Assert.Contains(inbox, m => m.EntryID == damaged.EntryID);
                var mail = inbox.Single(m => m.Subject == "Contract");
                Assert.Equal("Contract", mail.Subject);
                Assert.Equal(Alice, mail.SenderEmailAddress);
                Assert.Equal("Alice Alpha", mail.SenderName);
                Assert.Equal(Bob, mail.Recipients[1].Address);
                Assert.Equal(true, Prop(mail, "VellevioMail"));
                Assert.Contains("Dear Bob", mail.HTMLBody);
                // The img src is rewritten to point at the attached image by content id.
                Assert.Contains("src=\"cid:logo.png\"", mail.HTMLBody);
                var files = mail.Attachments.Cast<Attachment>().ToList();
                Assert.Equal(new[] { "logo.png", "terms.txt" }, files.Select(a => a.FileName).OrderBy(n => n));
                var saved = Path.Combine(o.Dir, "terms.txt");
                // The file attachment is saved to disk and its content is compared.
                files.Single(a => a.FileName == "terms.txt").SaveAsFile(saved);
                Assert.Equal("the terms", File.ReadAllText(saved));

                // A notification that came while Outlook was closed is rebuilt when selected in the Inbox Outlook opens on.
                Sender.Send(o.Api, Alice, "alice-pw", Bob, "Invoice", "<p>Invoice</p>", "notification");
                // before imports the new notification after the store opens and before the add-in
                // loads, so it is already in the Inbox when start-up runs; the stored login signs
                // the user in again.
                o.Restart(app => app.SendAndReceive());
                Ui.Until(() => o.Module.User.LoggedInToBackend, "signed in again");
                var notice = Mails(Folder(o.App, OlDefaultFolders.olFolderInbox)).Single(m => m.Subject == "Invoice");
                // Selecting the notice in the explorer starts its rebuild.
                Ui.Run(() => o.Explorer.Select(notice));
                Ui.Until(() => Mails(Folder(o.App, OlDefaultFolders.olFolderDeletedItems)).Any(m => m.Subject == "Invoice"), "the selected notification rebuilt");
                Assert.Equal(true, Prop(Mails(Folder(o.App, OlDefaultFolders.olFolderInbox)).Single(m => m.Subject == "Invoice"), "VellevioMail"));
            }
        }

        [Fact]
        public void Status_ShowsTheDeliveryEventsOfAnEncryptedSentMail()
        {
            // A 2 s access token, so it has lapsed by the time Refresh is pressed.
            using (var o = new Outlook(jwtLifetime: 2))
            {
                o.SignIn(Alice, "alice-pw");
                // A real sent message supplies the token that the status call looks up.
                var message = Sender.Send(o.Api, Alice, "alice-pw", Bob, "Report", "<p>Report</p>", "cert,notification");
                var mail = NewMail(o.App, Bob, "Report");
                // The mail is built by hand as a sent encrypted mail: its flags, token, title and
                // queues are set, it is saved and then moved into Sent Items.
                mail.UserProperties.Add("VellevioMail", OlUserPropertyType.olYesNo).Value = true;
                mail.UserProperties.Add("VellevioSent", OlUserPropertyType.olYesNo).Value = true;
                mail.UserProperties.Add("VellevioToken", OlUserPropertyType.olText).Value = message.Token;
                mail.UserProperties.Add("VellevioTitle", OlUserPropertyType.olText).Value = "Vellevio";
                mail.UserProperties.Add("VellevioQueues", OlUserPropertyType.olText).Value = "cert,notification";
                mail.Save();
                var sentItems = Folder(o.App, OlDefaultFolders.olFolderSentMail);
                mail.Move(sentItems);
                // Selecting the mail in Sent Items shows the status pane, the explorer's form from
                // the second forms collection.
                Ui.Run(() => { o.Explorer.SwitchFolder(sentItems); o.Explorer.Select(mail); });
                var pane = (VellevioStatusForm)Ui.Run(() => o.Module.adxOlFormsCollectionItem2.GetForm(o.Explorer));
                Assert.True(Ui.Run(() => pane.Visible));
                Assert.Equal(Res("SentEncryptedText") + " (Vellevio = cert,notification)", Ui.Run(() => Field<Label>(pane, "encryptMailStatusLabel").Text));
                // The access token has lapsed: the status call renews it before it goes out.
                Ui.Until(() => new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(o.Module.User.JwtToken).ValidTo.AddSeconds(1) < DateTime.UtcNow, "the access token lapsed");
                // Posted, because Refresh opens a dialog.
                Ui.Post(() => Click(Field<Button>(pane, "buttonRefresh")));
                var info = Dialogs.Wait<StatusInfoForm>();
                // Each grid row is read on the dialog's thread and joined into one string with |
                // between its cells.
                var rows = Dialogs.On(info, () => Field<DataGridView>(info, "dataGridView").Rows.Cast<DataGridViewRow>()
                    .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList());
                Dialogs.On(info, info.Close);
                Assert.Equal(new[] { Bob + "|" + Res("StatusDeliveredAs") + " 'notification' [ notification mail to " + Bob + " ]\n" }, rows);
                // The refresh also writes sent into the mail's VellevioStatus.
                Assert.Equal("sent", Prop(mail, "VellevioStatus"));

                // A mail token the server doesn't know: the user is told, no dialog follows and the explorer's pane still takes input.
                mail.UserProperties.Find("VellevioToken").Value = "unknown";
                mail.Save();
                Ui.Post(() => Click(Field<Button>(pane, "buttonRefresh")));
                Assert.Equal(Res("MissingText"), Dialogs.MessageBox());
                // The pane is polled until it shows its OK colour or stops taking input.
                // TakesInput asks the window system whether the pane's window is enabled.
                Ui.Until(() => pane.BackColor == Field<System.Drawing.Color>(pane, "colorOk") || !TakesInput(pane), "the pane settled");
                Assert.Equal("NOT-FOUND", Prop(mail, "VellevioStatus"));
                Assert.True(Ui.Run(() => TakesInput(pane)));
            }
        }

        [Fact]
        public void KeepAlive_RenewsANearlyExpiredSessionAtStartUp()
        {
            // A 30 s token, short enough for the start-up keep-alive to renew it.
            using (var o = new Outlook(jwtLifetime: 30))
            {
                o.SignIn(Alice, "alice-pw");
                Ui.Until(() => Reg("data6") != null, "the sign-in's own calls done");
                var before = o.Secret("data4");
                o.Restart();
                Ui.Until(() => o.Module.User.LoggedInToBackend, "signed in again");
                // The probe gives null while data4 is unchanged, so Until keeps polling until a
                // different token is stored.
                var after = Ui.Until(() => o.Secret("data4") != before ? o.Secret("data4") : null, "a renewed token");
                var read = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                // The jti claims differ, so this is a new token and not the old one written back.
                Assert.NotEqual(read.ReadJwtToken(before).Payload["jti"], read.ReadJwtToken(after).Payload["jti"]);
                Assert.True(o.SignedIn);
            }
        }

        [Fact]
        public void Support_OpensAMailWithTheDiagnostics()
        {
            using (var o = new Outlook())
            {
                // Not signed in. The click is posted, and the support mail is found through the
                // active inspector.
                o.Click("adxRibbonSupportButton");
                var mail = (MailItem)Ui.Until(() => o.App.ActiveInspector(), "the support mail").CurrentItem;
                Assert.Equal("Vellevio Support Mail", mail.Subject);
                Assert.Equal("support@securemail.example", mail.To);
                // The body lists the diagnostics: the Outlook version, the configured API URL and
                // whether the user is signed in.
                Assert.Contains("Outlook: 16.0.0.0", mail.Body);
                Assert.Contains("API server: " + o.Url, mail.Body);
                Assert.Contains("User Logged In: False", mail.Body);
            }
        }

        [Fact]
        public void UpdateCheck_HidesTheButtonWhereTheUserCantUpdate()
        {
            using (var o = new Outlook())
            {
                // Counts the log lines saying that no update check runs because the user can't
                // update.
                int Checks() => o.Module.ReadLog().Split('\n').Count(l => l.Contains("Can't update -> won't check for update"));
                Assert.False(o.Ribbon<ADXRibbonButton>("adxRibbonUpdateButton").Visible);
                var atStart = Ui.Run(Checks);
                // There is one such line at start-up, and each click of the hidden button adds one
                // more.
                Assert.Equal(1, atStart);
                o.Click("adxRibbonUpdateButton");
                Ui.Until(() => Checks() == 2, "a second check");
            }
        }

        [Fact]
        public void Help_OpensTheHelpAddress()
        {
            // Mono starts a URL it has no handler for as a path: an executable "https:/help.securemail.example" in the
            // current folder stands in for the browser.
            var cwd = Environment.CurrentDirectory;
            using (var o = new Outlook())
            {
                var opened = Path.Combine(o.Dir, "opened");
                // A folder named https: holds a shell script named after the host, made
                // executable, so the help address resolves to it as a relative path.
                Directory.CreateDirectory(Path.Combine(o.Dir, "https:"));
                File.WriteAllText(Path.Combine(o.Dir, "https:", "help.securemail.example"), "#!/bin/sh\necho \"$0\" > '" + opened + "'\n");
                System.Diagnostics.Process.Start("chmod", "+x '" + Path.Combine(o.Dir, "https:", "help.securemail.example") + "'").WaitForExit();
                try
                {
                    // The current folder is switched so that path resolves, and it is restored in
                    // finally.
                    Environment.CurrentDirectory = o.Dir;
                    o.Click("adxRibbonButtonHelp");
                    Ui.Until(() => File.Exists(opened), "the browser opened");
                }
                finally { Environment.CurrentDirectory = cwd; }
                // The script writes its own path ($0) to the file, so its text ends with the help
                // address.
                Assert.EndsWith("https://help.securemail.example", File.ReadAllText(opened).Trim());
            }
        }

        [Fact]
        public void About_ShowsTheUserAndTheVersion()
        {
            using (var o = new Outlook())
            {
                o.SignIn(Alice, "alice-pw");
                // The About button is hidden on the ribbon, yet PerformClick still runs its
                // handler.
                Assert.False(o.Ribbon<ADXRibbonButton>("adxRibbonButton1").Visible);
                o.Click("adxRibbonButton1");
                var about = Dialogs.Wait<AboutForm>();
                // The dialog shows the signed-in user and the add-in's version, both read on the
                // dialog's own thread.
                Assert.Equal(Alice, Dialogs.On(about, () => about.userId.Text));
                Assert.Equal("1.3.52.0", Dialogs.On(about, () => about.addinVersion.Text));
                Dialogs.On(about, () => Click(Field<Button>(about, "okButton")));
                Ui.Until(() => !about.Visible, "About closed");
            }
        }

        [Fact]
        public void OptionsPage_SavesTheGlobalSetting()
        {
            // Reads the GlobalSetting value under the machine key. A bool argument deletes the
            // value first, and any other non-null argument writes it first.
            object Machine(object value = null)
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\KrypteretMail"))
                {
                    if (value is bool) k.DeleteValue("GlobalSetting", false); else if (value != null) k.SetValue("GlobalSetting", value);
                    return k.GetValue("GlobalSetting");
                }
            }
            // The machine's value is saved here and, in finally, put back, or deleted when there
            // was none.
            var old = Machine();
            using (var o = new Outlook())
                try
                {
                    // Written as the string False, so the page opens unticked.
                    Machine("False");
                    // PageType names the add-in's options page type, resolved in the add-in's
                    // assembly.
                    var type = o.Module.GetType().Assembly.GetType(o.Module.PageType);
                    // Each call builds a new page in a newly shown form, so the setting is read
                    // afresh.
                    CheckBox Show() => Ui.Run(() =>
                    {
                        var page = (ADXOlPropertyPage)Activator.CreateInstance(type);
                        new Form { Controls = { page } }.Show();
                        return Field<CheckBox>(page, "globalSettingCheckBox");
                    });
                    var box = Show();
                    Assert.False(Ui.Run(() => box.Checked));
                    Ui.Run(() =>
                    {
                        // Ticked, applied through PerformApply, and then the form is closed.
                        box.Checked = true;
                        ((ADXOlPropertyPage)box.Parent).PerformApply();
                        box.FindForm().Close();
                    });
                    // Saved as True, and a new page then shows it ticked.
                    Assert.Equal("True", Machine()?.ToString());
                    box = Show();
                    Assert.True(Ui.Run(() => box.Checked));
                    Ui.Run(() => box.FindForm().Close());
                }
                finally { Machine(old ?? false); }
        }

        [Fact]
        public void Quit_WarnsOfUnsentMailAndStopsTheTimer()
        {
            using (var o = new Outlook())
            {
                // A queued mail is put straight into the store, so quitting finds unsent mail.
                LeaveQueuedMail(o.App);
                var module = o.Module;
                // Close sets Module to null, so the using block's Dispose does not close again.
                // Quit's warning must be answered before closing ends.
                var closing = o.Close();
                Assert.Equal(Res("UnsentMailsInOutboxText"), Dialogs.MessageBox());
                // ContinueWith gives Ui.Wait a task with a result, and that task ends even if
                // closing faulted.
                Ui.Wait(closing.ContinueWith(t => 0), 20000, "Outlook closing");
                Assert.False(module.timerJwtKeepAlive.Enabled);
            }
        }
    }
}
