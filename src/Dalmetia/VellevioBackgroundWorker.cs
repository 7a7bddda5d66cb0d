/*
 * Every 15 seconds, checks whether the signed-in user has unread mails in an Outlook outbox
 * subfolder that are marked as queued for encryption. It uploads each one to the backend and then
 * moves it to a sent folder or a failed folder. The timer tick starts the BackgroundWorker. DoWork
 * finds or creates the subfolder, refreshes the backend session and handles each mail, appending
 * each step to WorkerStatus, which is logged when the run ends. The tick and DoWork share the
 * Running flag so that runs do not overlap. The worker shuts itself down for good once the
 * add-in's current instance is gone.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Vellevio.Properties;
using Application = Microsoft.Office.Interop.Outlook.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using Timer = System.Timers.Timer;

namespace Vellevio.Dalmetia
{
    /// <summary>
    /// Polls the outgoing subfolder on a timer and uploads queued mails through a BackgroundWorker;
    /// only one run happens at a time because the timer skips ticks while a run is active.
    /// </summary>
    public class VellevioBackgroundWorker
    {

        /// <summary>
        /// Created once in the constructor and disposed on the tick that finds no current add-in
        /// instance; it is never recreated here.
        /// </summary>
        public BackgroundWorker Worker { get; set; }
        /// <summary>
        /// Set true at the start of DoWork and false in its finally block; the tick reads it
        /// because the BackgroundWorker stops counting as busy at DoWork's first await.
        /// </summary>
        public bool Running { get; set; }
        public bool MessageRunning { get; set; }
        /// <summary>
        /// Reset to "\n - Started" at the start of each run, appended step by step, and written to
        /// the event log when the run ends.
        /// </summary>
        public string WorkerStatus = "Waiting for first run";
        private readonly Microsoft.Office.Interop.Outlook.Application application;
        private readonly AddinModule addin;


        /// <summary>
        /// Ticks every 15000 ms and keeps repeating; Elapsed is raised on a thread-pool thread, not
        /// on Outlook's UI thread.
        /// </summary>
        public Timer timer;

        /// <summary>
        /// The timer starts at once, so the first run can begin 15 seconds after construction. The
        /// log line reads AddinModule.CurrentInstance.User, so a current instance must exist when
        /// this is constructed.
        /// </summary>
        public VellevioBackgroundWorker(AddinModule addin, Application app)
        {
            this.addin = addin;
            application = app;

            Worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            Worker.DoWork      += Worker_DoWork;
            Worker.ProgressChanged  += Worker_ProgressChanged;
            Worker.RunWorkerCompleted     += Worker_RunWorkerCompleted;

            timer = new Timer(15000);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            Running = false;

            EventLogger.Information("VellevioBackgroundWorker: Worker started for user: " + AddinModule.CurrentInstance.User.Email);
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Skips the tick while a previous run is still active, so ticks never queue up
                // runs. Running covers the part of a run after its first await.
                if (!Worker.IsBusy && !Running)
                {
                    // A null current instance is taken to mean the user has logged out.
                    if (AddinModule.CurrentInstance != null)
                    {
                        // While the instance exists but the user is not logged in to the backend,
                        // ticks do nothing and the timer keeps firing, so uploads resume after the
                        // next login.
                        if (AddinModule.CurrentInstance.User.LoggedInToBackend)
                            Worker.RunWorkerAsync();
                    }
                    else
                    {
                        // The timer is stopped first so that no later tick reaches the disposed
                        // worker.
                        timer.Stop();
                        Worker.CancelAsync();
                        Worker.Dispose();

                        EventLogger.Information("VellevioBackgroundWorker: User logged out, Vellevio Worker stopped");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; the timer keeps ticking and the next tick tries
                // again.
                EventLogger.Error("BackgroundWorker::Timer_Elapsed Exp: " + ex.Message);
            }
        }

        /// <summary>
        /// async void means DoWork returns at the first await, so the BackgroundWorker counts the
        /// run as finished while uploads continue; Running stays true until the run ends.
        /// </summary>
        private async void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Set before any await, so the tick sees the run as active even after DoWork has
                // handed control back to the BackgroundWorker.
                Running = true;

                var worker = (BackgroundWorker)sender;

                WorkerStatus = "\n - Started";
                // This is checked only once, at the start of a run; a cancellation requested later
                // is not seen until the next run starts.
                if (worker.CancellationPending)
                {
                    Running = false;
                    e.Cancel = true;
                    WorkerStatus += "\n - Cancelled";
                    return;
                }

                // The outbox is found by its stored entry ID; if the lookup throws, the outer
                // catch logs it and the run ends.
                var outboxFolder = application.Session.GetFolderFromID(AddinModule.CurrentInstance.folderOutboxID);
                var folders      = outboxFolder.Folders;
                var folderFound  = false;

                WorkerStatus += "\n - Looking for Vellevio folder ('" + AddinModule.CurrentInstance.folderNameVellevioOut + "')";
                // Subfolders are matched by exact, case-sensitive name; a missing one is created
                // below so the name indexer that follows finds it.
                foreach (Folder folder in folders)
                {
                    if (folder.Name.Equals(AddinModule.CurrentInstance.folderNameVellevioOut))
                    {
                        folderFound = true;
                        break;
                    }
                }

                if (!folderFound)
                {
                    WorkerStatus += "\n - Creating Vellevio folder : " + AddinModule.CurrentInstance.folderNameVellevioOut;
                    folders.Add(AddinModule.CurrentInstance.folderNameVellevioOut);
                }

                var subfolder = outboxFolder.Folders[AddinModule.CurrentInstance.folderNameVellevioOut];

                WorkerStatus += "\n - Looking for relevant mails";
                // Only unread items are considered. With none, the run ends at once, without
                // refreshing the session.
                if (subfolder.Items.Restrict("[Unread]=true").Count > 0)
                {
                    WorkerStatus += "\n - Logging in User : " + AddinModule.CurrentInstance.User.Email;
                    // Once this await yields, the rest of the run continues outside the
                    // BackgroundWorker, guarded only by Running.
                    await AddinModule.CurrentInstance.User.KeepSessionAlive();

                    if (AddinModule.CurrentInstance.User.LoggedInToBackend)
                    {
                        try
                        {
                            WorkerStatus += "\n - Handling each mail";
                            // The filtered items are copied into a list first, so moving mails out
                            // of the folder inside the loop does not change what is being
                            // enumerated.
                            foreach (var item in subfolder.Items.Restrict("[Unread]=true").Cast<object>().ToList())
                            {
                                // Items that are not mail items become null and are skipped; only
                                // non-null wrappers are released in the finally block.
                                var outlookMail = item as MailItem;
                                try
                                {
                                    if (outlookMail != null)
                                    {
                                        // A mail is uploaded only if encryption is enabled for it,
                                        // it is marked queued, and it is not yet marked sent.
                                        if (MailProperty.vellevioEncryptionEnabled(outlookMail) &&
                                            MailProperty.IsQueued(outlookMail) &&
                                            !MailProperty.IsSent(outlookMail))
                                        {

                                            WorkerStatus += "\n - Found relevant mail";

                                            var mail = new Mail(outlookMail);

                                            // The Queued flag is cleared and saved before
                                            // uploading, so a mail whose upload throws is not
                                            // picked up again as queued on later runs; it goes to
                                            // the failed folder like a failed upload.
                                            MailProperty.SetUserProperty(outlookMail, MailPropertyType.Queued, false);

                                            try
                                            {
                                                // A failed save is only logged and the upload still
                                                // goes ahead, so the cleared Queued flag may not
                                                // have been stored.
                                                outlookMail.Save();
                                            }
                                            catch (Exception ex)
                                            {
                                                EventLogger.Error(ex.Message + ", " + ex.StackTrace);
                                            }

                                            WorkerStatus += "\n - Uploading mail to backend";
                                            Response res;
                                            try
                                            {
                                                // An exception here is logged and replaced by a
                                                // freshly constructed Response, so the same Success
                                                // check below decides what happens to the mail.
                                                res = await ExtendedMailItem.UploadMailAsync(outlookMail, mail);
                                            }
                                            catch (Exception ex)
                                            {
                                                EventLogger.Error(ex.Message + ", " + ex.StackTrace);
                                                res = new Response();
                                            }

                                            // On success the mail is marked Uploaded, gets the
                                            // backend token if one came back, is saved, and is
                                            // then moved to the sent folder.
                                            if (res.Success)
                                            {
                                                MailProperty.SetUserProperty(outlookMail, MailPropertyType.Uploaded, true);

                                                // An empty or null token is not written, leaving any
                                                // earlier token property as it was.
                                                if (!string.IsNullOrEmpty(res.Token))
                                                    MailProperty.SetUserProperty(outlookMail, MailPropertyType.VellevioToken, res.Token);

                                                try
                                                {
                                                    outlookMail.Save();
                                                }
                                                catch (Exception ex)
                                                {
                                                    EventLogger.Error(ex.Message + ", " + ex.StackTrace);
                                                }

                                                WorkerStatus += "\n - Moving mail to Sent";
                                                //Move mail to relevant crypted mail folder
                                                bool moved = ExtendedMailItem.MoveMailToSent(outlookMail, addin);

                                                // If the move fails, the mail stays here with Queued
                                                // false and Uploaded true, so a later run reaches
                                                // the retry branch below, provided the mail is still
                                                // unread.
                                                if (!moved)
                                                {
                                                    WorkerStatus +=  "\n - Failed to move mail";
                                                    EventLogger.Error("VellevioBackgroundWorker: Error moving mail (EntryID=" + outlookMail.EntryID + ") to sent folder");
                                                }
                                                
                                                WorkerStatus += "\n - Uploaded email!";
                                                // Skips the failure handling below, which runs only
                                                // when the upload did not succeed.
                                                continue;
                                            }

                                            WorkerStatus += "\n - Failed to upload mail";
                                            EventLogger.Error("VellevioBackgroundWorker: Error sending mail. Message_id=" +
                                                 res.Message_id + " " + res.Message);

                                            WorkerStatus += "\n - Move mail to Failed";
                                            ExtendedMailItem.MoveMailToVellevioFailed(outlookMail);

                                            // This modal box blocks the run until the user
                                            // dismisses it; Running stays true meanwhile, so no
                                            // tick starts a new run.
                                            MessageBox.Show(Resources.ErrorSendingMail,
                                                "Vellevio", MessageBoxButtons.OK);
                                            continue;
                                        }

                                        // If the Vellevio encryption is enabled, the mail is already sent to the backend server,
                                        // but we are still in the Vellevio-Outbox folder - so we move it to the Crypted-Sent folder
                                        if (MailProperty.vellevioEncryptionEnabled(outlookMail) && MailProperty.IsUploaded(outlookMail))
                                        {
                                            WorkerStatus += "\n - Retry moving mail to Sent";
                                            ExtendedMailItem.MoveMailToSent(outlookMail, addin);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WorkerStatus += "\n - Could not upload email!";
                                    EventLogger.Warning("VellevioBackgroundWorker(1): could not send mail EX=" + ex.Message);
                                }
                                finally
                                {
                                    // Runs whatever happened to the item, so each mail's COM
                                    // wrapper is released once per iteration.
                                    if (outlookMail != null && Marshal.IsComObject(outlookMail))
                                        Marshal.ReleaseComObject(outlookMail);
                                }
                            }

                            WorkerStatus += "\n - Run Done";

                            // The folder COM references are released after the loop, the innermost
                            // subfolder first.
                            if (subfolder!=null && Marshal.IsComObject(subfolder))  Marshal.ReleaseComObject(subfolder);
                            if (folders!=null && Marshal.IsComObject(folders))    Marshal.ReleaseComObject(folders);
                            if (outboxFolder!=null && Marshal.IsComObject(outboxFolder)) Marshal.ReleaseComObject(outboxFolder);

                        }
                        catch (Exception ex)
                        {
                            WorkerStatus += "\n - Could not upload email (2)!";
                            EventLogger.Warning("VellevioBackgroundWorker(2): could not send mail EX=" + ex.Message);
                        }
                    }
                    else
                    {
                        // Reached when the session refresh leaves the user logged out; no mails
                        // are touched, and the LoggedInToBackend check in the tick stops new runs
                        // until the user logs in again.
                        e.Cancel = true;
                        WorkerStatus += "\n - Stopping worker. Not logged in anymore!";
                        EventLogger.Information("VellevioBackgroundWorker: VellevioUser " +
                                     AddinModule.CurrentInstance.User.Email + " is not LoggedInToBackEnd or worker not available. Stopping Worker");
                        worker.CancelAsync();
                    }
                }
                else
                {
                    WorkerStatus += "\n - Run Done (2)";
                }
            }
            catch (Exception exp)
            {
                // Catches failures outside the per-mail handling, such as the folder lookups, so
                // they end the run with only a log entry.
                EventLogger.Error("BackgroundWorker::Worker_DoWork Exp: " + exp.Message);
            }
            finally
            {
                // Reset here so that a run that failed or returned early never blocks later ticks;
                // the status trail is logged once per run.
                Running = false;
                EventLogger.Information("VellevioBackgroundWorker: Run status : " + WorkerStatus);
            }
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// This fires when DoWork returns control, which is at its first await or its early return,
        /// so e.Cancelled reflects only a cancel set before that point, such as the
        /// CancellationPending check.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender,
            RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    EventLogger.Error("VellevioBackgroundWorker: Error=" + e.Error.Message);
                }
                else if (e.Cancelled)
                {
                    EventLogger.Information("VellevioBackgroundWorker: User logged out, Vellevio Worker stopped");
                }
            }
            catch (Exception exp)
            {
                EventLogger.Error("BackgroundWorker::Worker_DoWork Exp: " + exp.Message);
            }
        }
    }
}
