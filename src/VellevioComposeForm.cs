using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinExpress.OL;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Vellevio.Dalmetia;

namespace Vellevio
{
    /// <summary>
    /// The compose region: the encryption switch, the delivery option and the recipient check of
    /// the mail being written, beside a compose inspector or above an inline response.
    /// </summary>
    public partial class VellevioComposeForm : ADXOlForm
    {
        private MailItem mailItem;
        private bool initialized;
        private string lastRecipients;
        private List<string> lastCant = new List<string>();

        public VellevioComposeForm()
        {
            InitializeComponent();

            cantLabel.Text = Properties.Resources.CantLabel;
            ignoreDeliveryCheckBox.Text = Properties.Resources.IgnoreDelivery;
        }

        private AddinModule Module
        {
            get { return (AddinModule)AddinModule; }
        }

        /// <summary>
        /// The region starts hidden; Init shows it for the mail being written.
        /// </summary>
        private void VellevioComposeForm_ADXBeforeFormShow()
        {
            if (mailItem == null)
            {
                ShowRegion(false);
            }
        }

        public void ActivateInspector(MailItem mail)
        {
            Init(mail);
        }

        /// <summary>
        /// The explorer's region shows only while an inline response is written.
        /// </summary>
        public void ActivateExplorer()
        {
            if (mailItem == null)
            {
                ShowRegion(false);
            }
        }

        public void NewMailSelected(MailItem mail)
        {
            ActivateExplorer();
        }

        public void ShowEncryptedInfo(MailItem mail)
        {
            Init(mail);
        }

        public void HideEncryptedInfo()
        {
            DeInit();
            ShowRegion(false);
        }

        public void DeInit()
        {
            mailItem = null;
            initialized = false;
            lastRecipients = null;
        }

        private void Init(MailItem mail)
        {
            VellevioUser user = Module.User;
            mailItem = mail;
            if (!initialized)
            {
                initialized = true;
                // A new mail starts from the user's "send all mails encrypted" setting, and from the
                // first delivery option.
                if (!MailProperty.vellevioEncryptionEnabled(mail))
                {
                    MailProperty.SetUserProperty(mail, MailPropertyType.EncryptedMail, user.SendAllMailsEncrypted);
                }
                if (!MailProperty.HasVellevioTitle(mail) && user.deliveryLabels.Length > 1)
                {
                    SetDelivery(mail, 1);
                }
            }

            // Index 0 of the delivery arrays is the null placeholder, so item i is entry i + 1.
            deliveryComboBox.Items.Clear();
            deliveryComboBox.Items.AddRange(user.deliveryLabels.Skip(1).ToArray());
            int index = Array.IndexOf(user.deliveryLabels, MailProperty.GetVellevioTitle(mail));
            deliveryComboBox.SelectedIndex = index > 0 ? index - 1 : -1;

            cantLabel.Visible = false;
            ignoreDeliveryCheckBox.Visible = false;
            ignoreDeliveryCheckBox.Checked = MailProperty.ignoreDelivery(mail);

            UpdateSwitch();
            ShowRegion(true);
            FindRecipientInfo(mail, false);
        }

        /// <summary>
        /// Without a mail being written the form stays out of its pane (Visible); with one, the hide
        /// setting decides through RegionState.
        /// </summary>
        private void ShowRegion(bool show)
        {
            Visible = show;
            RegionState = show && !Module.User.HideEncryptedMail ? ADXRegionState.rsExpanded : ADXRegionState.rsHided;
        }

        private void UpdateSwitch()
        {
            bool encrypted = MailProperty.vellevioEncryptionEnabled(mailItem);
            encryptButton.Text = encrypted ? Properties.Resources.ButtonSendEncryptedText : Properties.Resources.ButtonSendUnencryptedText;
            encryptButton.BackColor = encrypted ? Module.encryptedColor : Module.unEncryptedColor;
            encryptButton.ForeColor = Module.textColor;
        }

        private void SetDelivery(MailItem mail, int index)
        {
            VellevioUser user = Module.User;
            MailProperty.SetUserProperty(mail, MailPropertyType.VellevioTitle, user.deliveryLabels[index]);
            MailProperty.SetUserProperty(mail, MailPropertyType.VellevioQueues, user.deliveryPrio[index]);
        }

        /// <summary>
        /// Asks the API whether every recipient can receive encrypted mail and marks the mail
        /// checked when they all can. With force false the last answer for the same recipients is
        /// reused. When the API gives no answer the check does not hold the mail back.
        /// </summary>
        public async Task FindRecipientInfo(MailItem mail, bool force)
        {
            try
            {
                string[] emails = ExtendedMailItem.GetRecipientsAsList(mail).Select(r => r.Email).Distinct().ToArray();
                string key = string.Join(",", emails);
                if (force || key != lastRecipients)
                {
                    // Off the UI thread and without coming back to it: ItemSend waits there.
                    ResponseDelivery response = await Task.Run(() => Module.User.ApiDeliveryOptions(emails)).ConfigureAwait(false);
                    JArray delivery = response.Success ? response.Delivery as JArray : null;
                    if (delivery != null)
                    {
                        var accepting = delivery.Where(d => (bool?)d["accepts"] == true).Select(d => d["email"]?.ToString().ToLower());
                        lastCant = emails.Except(accepting).ToList();
                        lastRecipients = key;
                    }
                    else
                    {
                        lastCant = new List<string>();
                        lastRecipients = null;
                    }
                }

                MailProperty.SetUserProperty(mail, MailPropertyType.VellevioChecked, lastCant.Count == 0);
                ShowRecipients();
            }
            catch (System.Exception ex)
            {
                EventLogger.Error("VellevioComposeForm::FindRecipientInfo Exp: " + ex.Message);
            }
        }

        private void ShowRecipients()
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)ShowRecipients);
                return;
            }

            recipientsLabel.Text = string.Join(", ", lastCant);
            recipientsLabel.Visible = lastCant.Count > 0;
        }

        /// <summary>
        /// Shown when the mail can't go encrypted to every recipient; ticking the box lets the next
        /// Send through.
        /// </summary>
        public void ShowCant()
        {
            cantLabel.Visible = true;
            ignoreDeliveryCheckBox.Visible = true;
            ShowRegion(true);
        }

        private void EncryptButton_Click(object sender, EventArgs e)
        {
            if (mailItem != null)
            {
                MailProperty.SetUserProperty(mailItem, MailPropertyType.EncryptedMail, !MailProperty.vellevioEncryptionEnabled(mailItem));
                UpdateSwitch();
            }
        }

        private void DeliveryComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (mailItem != null && deliveryComboBox.SelectedIndex >= 0)
            {
                SetDelivery(mailItem, deliveryComboBox.SelectedIndex + 1);
            }
        }

        private void IgnoreDeliveryCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (mailItem != null)
            {
                MailProperty.SetUserProperty(mailItem, MailPropertyType.VellevioIgnoreDelivery, ignoreDeliveryCheckBox.Checked);
            }
        }
    }
}
