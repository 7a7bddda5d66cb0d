// The branches and error paths of sending encrypted and of the background upload beside the plain ones: S/MIME
// mails, a send while signed out, the inline response, a failed upload; each driven as a user does through the add-in
// joined to the Outlook stand-in.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinExpress.OL;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using static Vellevio.Tests.H;

namespace Vellevio.Tests
{
    /// <summary>
    /// Each test builds its own Outlook with the add-in loaded, a fresh API server on a free
    /// loopback port and the add-in's registry values cleared, and disposes it at the end; the
    /// tests run one at a time because they share the UI thread and the registry key.
    /// </summary>
    public class Branches
    {
        /// <summary>
        /// PropertyAccessor name of the MAPI property that the first test sets on a composed mail:
        /// the value 2 brings the EncryptionAndSigned warning and the value 1 brings the
        /// DoubleEncryption one.
        /// </summary>
        const string SecurityFlags = "http://schemas.microsoft.com/mapi/proptag/0x6E010003";

        /// <summary>The user's Send, on the UI thread, left running while a dialog it opens is answered.</summary>
        static Task<bool> Send(MailItem m) => Ui.Post(() => { m.Send(); return true; });

        /// <summary>
        /// Called only after the dialog that the send opened has been answered. It waits at most 20
        /// s and then throws a TimeoutException naming "the send". Through Task.Result it rethrows,
        /// wrapped, any exception that Send raised on the UI thread.
        /// </summary>
        static void Sent(Task<bool> sending) => Ui.Wait(sending, 20000, "the send");

        /// <summary>
        /// The folder is read anew at each call, so each assertion sees Sent Items as it is at that
        /// moment.
        /// </summary>
        static List<MailItem> SentItems(Outlook o) => Mails(Folder(o.App, OlDefaultFolders.olFolderSentMail));

        [Fact]
        public void ItemSend_SMimeSignedIsWarnedAndCancelled_SMimeEncryptedIsWarnedAndSentPlainly()
        {
            using (var o = new Outlook())
            {
                o.SignIn(Alice, "alice-pw");
                // With this pressed, each new mail starts marked as one to encrypt, so both mails
                // below take the add-in's encrypted send.
                o.Check("adxRibbonSendAllMailsEncryptedCheckBox", true);

                var signed = NewMail(o.App, Bob, "Signed");
                o.Compose(signed);
                // Set on the mail after its compose window is open and before Send, so the send
                // handler finds it already there.
                signed.PropertyAccessor.SetProperty(SecurityFlags, 2);
                // Posted rather than run: the warning box is modal and keeps the UI thread inside
                // Send until it is answered, so Ui.Run would time out.
                var sending = Send(signed);
                Assert.Equal(Res("EncryptionAndSigned"), Dialogs.MessageBox());
                Sent(sending);
                // Answering the box with OK still cancels a signed mail: it stays unsent with its
                // inspector open.
                Assert.False(signed.Sent);
                Assert.True(((InspectorClass)signed.GetInspector).IsOpen);
                // Queue gives null while the Outbox has no subfolder named by the
                // FolderEncryptedMail resource, so this means the add-in never created its queue.
                Assert.Null(Queue(o.App));
                Assert.Empty(SentItems(o));
                Assert.Empty(Directory.GetFiles(o.Drop));

                var encrypted = NewMail(o.App, Bob, "Encrypted");
                o.Compose(encrypted);
                encrypted.PropertyAccessor.SetProperty(SecurityFlags, 1);
                sending = Send(encrypted);
                Assert.Equal(Res("DoubleEncryption"), Dialogs.MessageBox());
                Sent(sending);
                // After the warning, the mail goes out as an ordinary mail; Single fails unless
                // exactly one mail reached Sent Items.
                Assert.Equal("Encrypted", SentItems(o).Single().Subject);
                // The mail drop holds exactly one file, and the subject appears in it in quotes.
                Assert.Contains("\"Encrypted\"", File.ReadAllText(Directory.GetFiles(o.Drop).Single()));
                Assert.Null(Queue(o.App));
            }
        }

        [Fact]
        public void ItemSend_SignedOut_QueuesTheMailAndAsksToSignInToSendIt_TheQueueSurvivesARestart()
        {
            using (var o = new Outlook())
            {
                // A mail written encrypted while signed in, sent after signing out.
                o.SignIn(Alice, "alice-pw");
                // Turned on so that the mail below starts as one to encrypt and, once sent while
                // signed out, is queued instead of sent plainly.
                o.Check("adxRibbonSendAllMailsEncryptedCheckBox", true);
                var mail = NewMail(o.App, Bob, "Later");
                o.Compose(mail);
                // The sign-in's and the region's API calls are let finish first: a sign-out racing them gets the login written back.
                Ui.Until(() => Reg("data6") != null && Prop(mail, "VellevioChecked") != null, "the sign-in's and the region's calls done");
                // Click only posts the ribbon click, so the next line waits for its effect.
                o.Click("adxRibbonLogoutButton");
                Ui.Until(() => o.Module.adxRibbonLoginButton.Visible, "Sign in shown");
                // Posted: the send opens the sign-in dialog and stays inside Send until that
                // dialog closes.
                var sending = Send(mail);
                var form = Dialogs.Wait<UserLoginForm>();
                // The dialog's title gives the reason for asking: it ends with a space and the
                // ReasonToSendYourMails text. Text is read on the dialog's own thread.
                Assert.EndsWith(" " + Res("ReasonToSendYourMails"), Dialogs.On(form, () => form.Text));
                // Cancel is pressed through the form's private cancelButton, by invoking OnClick
                // just as a user's click would.
                Dialogs.On(form, () => Click(Field<Button>(form, "cancelButton")));
                Sent(sending);
                // Cancelling leaves the user signed out and sends nothing, either to Sent Items or
                // through the mail drop.
                Assert.False(o.Module.User.LoggedInToBackend);
                Assert.Empty(SentItems(o));
                Assert.Empty(Directory.GetFiles(o.Drop));

                // Checks that the queue holds exactly that one mail, unread and carrying the
                // add-in's flags. Prop gives null for a missing property, so a mail lacking any
                // flag fails too, and a missing queue folder makes Mails throw.
                void StillQueued()
                {
                    var queued = Mails(Queue(o.App)).Single();
                    Assert.Equal("Later", queued.Subject);
                    Assert.True(queued.UnRead);
                    Assert.Equal(true, Prop(queued, "VellevioMail"));
                    Assert.Equal(true, Prop(queued, "VellevioQueued"));
                    Assert.Equal(false, Prop(queued, "VellevioSent"));
                }
                StillQueued();

                // Outlook restarts on the same profile (Quit's warning closed); start-up asks to sign in for it again.
                o.Restart();
                // On start-up the add-in finds the queued mail, shows this message and then opens
                // the sign-in dialog by itself.
                Assert.Equal(Res("UnsentMailsInOutboxTextPleaseLogon"), Dialogs.MessageBox());
                form = Dialogs.Wait<UserLoginForm>();
                Dialogs.On(form, () => Click(Field<Button>(form, "cancelButton")));
                // Cancelling again leaves the mail where it was: the queue lives in the profile
                // folder on disk, so it has outlasted the restart.
                StillQueued();
            }
        }

        [Fact]
        public void InlineReply_ShowsTheRegion_SendingQueuesAndDiscardsIt_ClosingHidesIt()
        {
            using (var o = new Outlook())
            {
                o.SignIn(Alice, "alice-pw");
                o.Check("adxRibbonSendAllMailsEncryptedCheckBox", true);
                // Receive runs on the UI thread. It writes one JSON file to the mail drop, calls
                // SendAndReceive and gives back the one new Inbox mail, which is plain because no
                // headers are passed and has the subject Hello.
                var original = Ui.Run(() => Receive(o.App, o.Drop, Alice, ""));
                // The explorer's form from the first forms collection, the region this test
                // watches; it stays hidden while no reply is being written.
                var region = Ui.Run(() => o.Module.adxOlFormsCollectionItem1.GetForm(o.Explorer));
                // RegionState is read on the UI thread at each call.
                ADXRegionState State() => Ui.Run(() => region.RegionState);
                Assert.Equal(ADXRegionState.rsHided, State());

                var reply = Ui.Run(() => o.Explorer.ReplyInline(original));
                Assert.Equal(ADXRegionState.rsExpanded, State());
                // Because send-all-encrypted is on, the inline reply starts marked as a mail to
                // encrypt.
                Assert.Equal(true, Prop(reply, "VellevioMail"));
                // Run, not Post: the user is signed in, so the send opens no dialog.
                Ui.Run(() => reply.Send());
                // Sending closes the inline response and hides the region again; the reply is
                // queued, not sent.
                Assert.Null(o.Explorer.ActiveInlineResponse);
                Assert.Equal(ADXRegionState.rsHided, State());
                var queued = Mails(Queue(o.App)).Single();
                // The received subject, prefixed with RE:.
                Assert.Equal("RE: Hello", queued.Subject);
                Assert.Equal(true, Prop(queued, "VellevioQueued"));
                Assert.Empty(SentItems(o));

                // A second inline reply, this time closed unsent: the region hides and the queue
                // still holds only the first reply, so discarding queues nothing.
                Ui.Run(() => o.Explorer.ReplyInline(original));
                Assert.Equal(ADXRegionState.rsExpanded, State());
                Ui.Run(() => o.Explorer.CloseInlineResponse());
                Assert.Equal(ADXRegionState.rsHided, State());
                Assert.Single(Mails(Queue(o.App)));
            }
        }

        [Fact]
        public void BackgroundUpload_Failing_MovesTheMailToTheFailedFolderAndTellsTheUser()
        {
            using (var o = new Outlook())
            {
                o.SignIn(Alice, "alice-pw");
                o.Check("adxRibbonSendAllMailsEncryptedCheckBox", true);
                var mail = NewMail(o.App, Bob, "Budget");
                o.Compose(mail);
                // Signed in, so the send queues the mail at once without a dialog.
                Ui.Run(() => mail.Send());
                Assert.Single(Mails(Queue(o.App)));
                // Stopping the API after the mail is queued makes the background worker's upload
                // fail.
                o.Api.Stop();

                // The worker's next run (within 15 s) can't reach the API: each error it shows is closed.
                var shown = new List<string>();
                while (!shown.Contains(Res("ErrorSendingMail"))) shown.Add(Dialogs.MessageBox(40000));
                // Each box is waited for up to 40 s and closed, until the ErrorSendingMail text
                // appears; the first box's text starts with ErrorInboundCreate.
                Assert.StartsWith(Res("ErrorInboundCreate"), shown[0]);
                // The failed mail lands in an Outbox subfolder named by the
                // FolderFailedEncryptedMail resource; Single throws if that folder is missing.
                var failed = Folder(o.App, OlDefaultFolders.olFolderOutbox).Folders.Cast<MAPIFolder>().Single(f => f.Name == Res("FolderFailedEncryptedMail"));
                var m = Mails(failed).Single();
                Assert.Equal("Budget", m.Subject);
                // It keeps VellevioQueued true and VellevioSent false, the queue is left empty and
                // nothing reaches Sent Items.
                Assert.Equal(true, Prop(m, "VellevioQueued"));
                Assert.Equal(false, Prop(m, "VellevioSent"));
                Assert.Empty(Mails(Queue(o.App)));
                Assert.Empty(SentItems(o));
            }
        }
    }
}
