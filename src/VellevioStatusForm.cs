/*
 * Shows, in an Outlook form region, a status line for the selected or opened mail when it sits in
 * the Sent or Outbox folder and carries Vellevio encryption properties. The selection-change,
 * before-show and after-show events, and the refresh button, all funnel into UpdatePane.
 * UpdatePane finds the mail, decides visibility, builds the label text and, only on a refresh
 * click, opens StatusInfoForm. SetText moves color and text updates onto the UI thread when
 * needed. COM objects obtained from Outlook are released once the pane has been updated.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Vellevio.Dalmetia;
using Microsoft.Office.Interop.Outlook;

namespace Vellevio
{
    public partial class VellevioStatusForm : AddinExpress.OL.ADXOlForm
    {
        /// <summary>
        /// Background colors that can be passed to SetText; UpdatePane passes colorOk.
        /// </summary>
        readonly Color colorOk = Color.FromArgb(192, 255, 192);     // (light green)
        readonly Color colorAlert = Color.LightYellow;              // (light yellow)
        readonly Color colorBad = Color.FromArgb(255, 192, 192);    // (pink)

        public VellevioStatusForm()
        {
            InitializeComponent();

            // Set resource-texts for button (child-control doesn't seems to inherit this from parent-form)
            buttonRefresh.Text = Properties.Resources.StatusFetch;
        }

        /// <summary>
        /// When called off the UI thread, BeginInvoke queues both assignments and returns at once,
        /// so the change may not yet be visible when SetText returns; on the UI thread they are
        /// applied directly.
        /// </summary>
        public void SetText(Color color, string text)
        {
            if (encryptMailStatusLabel.InvokeRequired)
            {
                encryptMailStatusLabel.BeginInvoke((MethodInvoker)(() =>
                {
                    BackColor = color; // Must be done in main thread - otherwise an exception will occur
                    encryptMailStatusLabel.Text = text;
                }));
            }
            else
            {
                BackColor = color; // Must be done in main thread - otherwise an exception will occur
                encryptMailStatusLabel.Text = text;
            }
        }

        /// <summary>
        /// async void, so callers never wait for it. The outer try also covers code after the
        /// await, so exceptions from the info form are logged instead of escaping into Outlook.
        /// </summary>
        private async void UpdatePane(bool refresh = false)
        {
            try
            {
                // Outside the sent view the pane is hidden whatever is selected.
                if (!((AddinModule)AddinModule).CurrentlyInSent)
                {
                    Visible = false;
                    Invalidate();
                    return;
                }

                // Find mail which is selected in either explorer or inspector
                bool isSent = false;
                MailItem myMail = null;
                VellevioUser user = ((AddinModule)AddinModule).User;
                // With no user, or with HideEncryptedMail set, myMail stays null and the pane is
                // hidden further down.
                if ((user != null) && (!user.HideEncryptedMail))
                {
                    // An inspector window takes precedence, and the explorer is consulted only
                    // when there is none.
                    if (InspectorObj is Inspector inspector)
                    {
                        try
                        {
                            if (inspector.CurrentItem is MailItem)
                            {
                                myMail = inspector.CurrentItem as MailItem;
                                if (myMail != null)
                                {
                                    // If the parent is not a MAPIFolder, the resulting exception
                                    // is logged below; myMail stays set with isSent false, so the
                                    // pane is hidden.
                                    MAPIFolder parent = myMail.Parent as MAPIFolder;
                                    if (parent.EntryID == ((AddinModule)AddinModule).folderSentID || parent.EntryID == ((AddinModule)AddinModule).folderOutboxID)
                                        isSent = true;
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            EventLogger.Warning("StatusForm: SetStatus, Error updating Inspector." + "Exception = " + e.Message);
                        }
                    }
                    else
                    {
                        if (ExplorerObj is Explorer explorer)
                        {
                            try
                            {
                                // With the reading pane closed, no mail is picked and the pane is
                                // hidden.
                                if (explorer.IsPaneVisible(OlPane.olPreview))
                                {
                                    Selection selection = explorer.Selection;
                                    MAPIFolder folder = explorer.CurrentFolder;
                                    // Outlook collections are 1-based. The first selected item
                                    // wins; with an empty selection the folder's first item is
                                    // used, so a Sent folder with nothing selected still shows its
                                    // first mail.
                                    if ((selection.Count > 0) && (selection[1] is MailItem))
                                        myMail = selection[1] as MailItem;                  // Selection
                                    else if ((folder.Items.Count > 0) && (folder.Items[1] is MailItem))
                                        myMail = folder.Items[1] as MailItem;               // First element in folder
                                    if (myMail != null)
                                    {
                                        if (folder.EntryID == ((AddinModule)AddinModule).folderSentID || folder.EntryID == ((AddinModule)AddinModule).folderOutboxID)
                                            isSent = true;
                                    }

                                    // Release possible pending references
                                    if (folder != null)
                                        if (System.Runtime.InteropServices.Marshal.IsComObject(folder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                                    // Only folder and selection are released here; myMail is still
                                    // needed and is released after the pane update.
                                    if (selection != null)
                                        if (System.Runtime.InteropServices.Marshal.IsComObject(selection)) System.Runtime.InteropServices.Marshal.ReleaseComObject(selection);
                                }
                            }
                            catch (System.Exception e)
                            {
                                EventLogger.Warning("StatusForm: SetStatus, Could not update selected mail in Explorer (2). " + "Exception = " + e.Message);
                            }
                        }
                    }
                }

                // Show pane with vellevio-status if the email is sent from Vellevio
                if (myMail != null)
                {
                    // Both the folder check and both mail properties must hold for the pane to
                    // show.
                    bool vellevioEncrypted = MailProperty.vellevioEncryptionEnabled(myMail) && MailProperty.IsSent(myMail);
                    Visible = isSent && vellevioEncrypted;

                    // Get Vellevio-status and build Vellevio-status-message
                    string TitleData = MailProperty.GetVellevioTitle(myMail);
                    string queueData = MailProperty.GetVellevioQueues(myMail);
                    string text = Properties.Resources.SentEncryptedText;
                    string token = MailProperty.GetVellevioToken(myMail);
                    // Its result is not used here; the same call is repeated after the info form
                    // closes.
                    MailProperty.GetVellevioStatus(myMail);
                    // For example, title "A" with queues "B" gives "text (A = B)". Queues without
                    // a title add nothing.
                    if (TitleData != null && queueData != null)
                        text = text + " (" + TitleData + " = " + queueData + ")";
                    else if (TitleData != null)
                        text = text + " (" + TitleData + ")";

                    // Show the Vellevio-status-message on the Vellevio-status-pane
                    BackColor = ((AddinModule)AddinModule).encryptedColor;
                    encryptMailStatusLabel.Text = text;
                    // The refresh button is offered only when the mail carries a token.
                    if (token != null)
                    {
                        // Update servicelevel and queue link from Secure Mail HUB
                        buttonRefresh.Visible = true;
                        // The info form loads its data before it is shown modally, and is shown
                        // only when statuses were found; the status is read again afterwards.
                        if (refresh)
                        {
                            // user is non-null here, because myMail is only set inside the user
                            // check.
                            StatusInfoForm infoForm = new StatusInfoForm(user, myMail, token);
                            // The await lets Outlook's UI keep running while data loads. The
                            // dialog is shown only when ShowInfoAsync returns true, and the form
                            // is disposed in either case.
                            if (await infoForm.ShowInfoAsync())
                                infoForm.ShowDialog();
                            infoForm.Dispose();
                            MailProperty.GetVellevioStatus(myMail);
                        }
                    }
                    else
                    {
                        // No servicelevel link from Vellevio-mail
                        buttonRefresh.Visible = false;
                    }
                    // Replaces the encryptedColor set just above with colorOk and applies the same
                    // text again.
                    SetText(colorOk, text);

                    // Release possible pending references
                    if (System.Runtime.InteropServices.Marshal.IsComObject(myMail)) System.Runtime.InteropServices.Marshal.ReleaseComObject(myMail);
                }
                else
                {
                    // No usable mail, because of a hidden user setting, a closed reading pane, an
                    // empty folder or a non-mail item.
                    Visible = false;
                }
                // Forces a repaint so the color and visibility changes appear at once.
                Invalidate();
            }
            catch (System.Exception e)
            {
                EventLogger.Warning("StatusForm: SetStatus, Could not update selected mail. " + "Exception = " + e.Message);
            }
        }
        private void EncryptedMailStatus_ADXSelectionChange()
        {
            Log("StatusForm::SelectionChange");
            UpdatePane();
        }

        private void EncryptedMailStatusForm_ADXAfterFormShow()
        {
            Log("StatusForm::AfterFormShow");
            UpdatePane();
        }

        /// <summary>
        /// BeforeFormShow and AfterFormShow both run UpdatePane, so showing the form refreshes the
        /// pane twice.
        /// </summary>
        private void EncryptedMailStatusForm_ADXBeforeFormShow()
        {
            Log("StatusForm::BeforeFormShow");
            UpdatePane();
        }

        /// <summary>
        /// Logging failures go to EventLogger instead of propagating, so a broken add-in logger
        /// cannot stop the event handlers from reaching UpdatePane.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                ((AddinModule)AddinModule).Log(message);
            }
            catch (System.Exception e)
            {
                EventLogger.Warning("StatusForm::log, Error updating form EX=" + e.Message);
            }
        }

        /// <summary>
        /// The only caller that passes refresh true, which is what opens StatusInfoForm.
        /// </summary>
        private void buttonRefresh_Click(object sender, EventArgs e)
        {
            UpdatePane(true);
        }
   }
}
