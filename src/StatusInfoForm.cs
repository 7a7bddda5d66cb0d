/*
 * Shows an Outlook mail item's per-recipient delivery status in a grid, using data fetched through
 * the user object. FetchInfoAsync stores the returned JSON array in statuses, and ShowInfoAsync
 * fetches only when that array is still null. ShowInfoAsync then rebuilds the grid columns to
 * match the Simplified checkbox, fills the rows, and writes the last item's im_status onto the
 * mail item as a user property. Toggling the checkbox redraws from the stored array, while Refresh
 * fetches again first. If no data is available, the mail is marked "NOT-FOUND", a message is shown
 * and the form closes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Vellevio.Dalmetia;

namespace Vellevio
{
    public partial class StatusInfoForm : Form
    {
        /// <summary>
        /// Stays empty on the parameterless constructor, so that instance never fetches anything.
        /// </summary>
        private readonly string mailToken = string.Empty;
        private readonly VellevioUser user;
        /// <summary>
        /// Null until a successful fetch; a later failed fetch leaves the previous array in place.
        /// </summary>
        private JArray statuses;
        private readonly MailItem mailItem;

        public StatusInfoForm()
        {
            InitializeComponent();

            Controls.Add(dataGridView);
            buttonRefresh.Text = Properties.Resources.StatusRefresh;
            checkBoxSimplified.Text = Properties.Resources.StatusSimplify;
        }

        public StatusInfoForm(VellevioUser user, MailItem mailItem, string mailToken)
            : this()
        {
            this.user = user;
            this.mailItem = mailItem;
            this.mailToken = mailToken;

            if (mailItem != null)
            {
                // Sets the window title to the mail subject with a beta prefix.
                Text = "[BETA] " + mailItem.Subject;
            }
        }

        ~StatusInfoForm()
        {
        }

        /// <summary>
        /// Returns without touching statuses when the JWT, the mail token or the mail item is
        /// missing. Only a response with Success set replaces the array.
        /// </summary>
        private async Task FetchInfoAsync()
        {
            if (user == null || string.IsNullOrEmpty(user.JwtToken))
            {
                return;
            }

            if (string.IsNullOrEmpty(mailToken))
            {
                return;
            }

            if (mailItem == null)
            {
                return;
            }

            var response = await user.ApiMailStatus(mailToken);
            if (response != null && response.Success)
            {
                statuses = (JArray)response.Status;
            }
        }

        /// <summary>
        /// Returns false after closing the form when no statuses could be obtained, and true after
        /// the grid is filled.
        /// </summary>
        public async Task<bool> ShowInfoAsync()
        {
            if (statuses == null)
            {
                await FetchInfoAsync();
            }

            if (statuses == null)
            {
                MailProperty.SetUserProperty(mailItem, MailPropertyType.VellevioStatus, "NOT-FOUND");
                MessageBox.Show(Properties.Resources.MissingText, Properties.Resources.TitleImportant);
                Close();
                return false;
            }

            SetupDataGridView();

            // Holds the previous item's recipient. In simplified mode a row is added only when the
            // recipient changes, so consecutive items for one recipient collapse into the first of
            // the run. For example, recipients A, A, B, A give rows A, B, A.
            var last = "";

            // Overwritten on every item, so after the loop it holds the last item's im_status. If
            // that item has none, it is null and no property is written, even when earlier items
            // had one.
            var status = string.Empty;
            foreach (var item in statuses)
            {
                var recipient = item["recipient"]?.ToString();
                var eventName = item["event_name"]?.ToString();
                var timeString = item["created"]?.ToString();
                var description = item["description"]?.ToString();
                status = item["im_status"]?.ToString();

                if (checkBoxSimplified.Checked)
                {
                    if (last != recipient)
                    {
                        last = recipient;

                        var info = "";

                        // The event name is lowercased and matched by suffix. That suffix and
                        // every underscore are then removed, so "E_Mail_Sent" becomes "email" and
                        // produces the delivered text plus the description in brackets. A name
                        // that matches no suffix leaves info empty, but the row is still added.
                        if (!string.IsNullOrEmpty(eventName))
                        {
                            eventName = eventName.ToLower();

                            if (eventName.EndsWith("_sent"))
                            {
                                info = Properties.Resources.StatusDeliveredAs + " '" + eventName.Replace("_sent", "").Replace("_", "") + "' [ " + description + " ]\n";
                            }
                            else if (eventName.EndsWith("_queued"))
                            {
                                info = Properties.Resources.StatusQueuedAs + " '" + eventName.Replace("_queued", "").Replace("_", "") + "'\n";
                            }
                            else if (eventName.EndsWith("_requeued") || eventName.EndsWith("_reueued"))
                            {
                                info = Properties.Resources.StatusRequeuedAs + " '" + eventName.Replace("_requeued", "").Replace("_reueued", "").Replace("_", "") + "'\n";
                            }
                            else if (eventName.EndsWith("_failed"))
                            {
                                info = Properties.Resources.StatusFailedAs + " '" + eventName.Replace("_failed", "").Replace("_", "") + "' [ " + description + " ]\n";
                            }
                        }

                        dataGridView.Rows.Add(
                            recipient,
                            info);
                    }
                }
                else
                {
                    // Full mode adds one row per item with time, recipient and event text, in that
                    // column order.
                    var info = "";

                    if (!string.IsNullOrEmpty(eventName))
                    {
                        eventName = eventName.ToLower();

                        if (eventName.EndsWith("_sent"))
                        {
                            info = Properties.Resources.StatusDeliveredAs + " '" + eventName.Replace("_sent", "").Replace("_", "") + "' [ " + description + " ]\n";
                        }
                        else if (eventName.EndsWith("_queued"))
                        {
                            info = Properties.Resources.StatusQueuedAs + " '" + eventName.Replace("_queued", "").Replace("_", "") + "'\n";
                        }
                        else if (eventName.EndsWith("_requeued") || eventName.EndsWith("_reueued"))
                        {
                            info = Properties.Resources.StatusRequeuedAs + " '" + eventName.Replace("_requeued", "").Replace("_reueued", "").Replace("_", "") + "'\n";
                        }
                        else if (eventName.EndsWith("_failed"))
                        {
                            info = Properties.Resources.StatusFailedAs + " '" + eventName.Replace("_failed", "").Replace("_", "") + "' [ " + description + " ]\n";
                        }
                    }

                    dataGridView.Rows.Add(
                        timeString,
                        recipient,
                        info);
                }
            }

            // The mail's status property is updated only when the last item supplied a non-empty
            // value.
            if (!string.IsNullOrEmpty(status))
            {
                MailProperty.SetUserProperty(mailItem, MailPropertyType.VellevioStatus, status);
            }

            return true;
        }

        private void SetupDataGridView()
        {
            // Removes the rows from any earlier render, so toggling or refreshing replaces the
            // grid instead of appending to it.
            dataGridView.Rows.Clear();
            if (checkBoxSimplified.Checked)
            {
                SetupDataGridViewSimplified();
            }
            else
            {
                SetupDataGridViewFull();
            }

            buttonRefresh.Text = Properties.Resources.StatusRefresh;
            checkBoxSimplified.Text = Properties.Resources.StatusSimplify;
        }

        private void SetupDataGridViewSimplified()
        {
            // The two columns must stay in the order recipient, description, because the
            // simplified branch of ShowInfoAsync adds rows by position.
            dataGridView.ColumnCount = 2;
            dataGridView.ColumnHeadersDefaultCellStyle.Font = new Font(dataGridView.Font, FontStyle.Bold);
            dataGridView.RowHeadersVisible = false;

            dataGridView.Columns[0].Name = Properties.Resources.StatusRecipient;
            dataGridView.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            dataGridView.Columns[1].Name = Properties.Resources.StatusDescription;
            dataGridView.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            foreach (DataGridViewColumn column in dataGridView.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        private void SetupDataGridViewFull()
        {
            // The three columns must stay in the order time, recipient, event, to match the
            // positional Rows.Add in the full branch.
            dataGridView.ColumnCount = 3;
            dataGridView.ColumnHeadersDefaultCellStyle.Font = new Font(dataGridView.Font, FontStyle.Bold);
            dataGridView.RowHeadersVisible = false;

            dataGridView.Columns[0].Name = Properties.Resources.StatusTime;
            dataGridView.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            dataGridView.Columns[1].Name = Properties.Resources.StatusRecipient;
            dataGridView.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            dataGridView.Columns[2].Name = Properties.Resources.StatusEvent;
            dataGridView.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            foreach (DataGridViewColumn column in dataGridView.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        private void CheckBoxSimplified_CheckedChanged(object sender, EventArgs e)
        {
            // Redraws from the stored statuses without fetching, and the returned task is not
            // awaited.
            ShowInfoAsync();
        }

        /// <summary>
        /// Fetches again and then redraws. If the fetch fails, the previously stored statuses are
        /// shown again.
        /// </summary>
        private async void ButtonRefresh_Click(object sender, EventArgs e)
        {
            await FetchInfoAsync();
            ShowInfoAsync();
        }

        private void StatusInfoForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (mailItem != null)
            {
                // Releases the COM reference to the mail item when the form closes, so mailItem
                // must not be used after this point.
                if (Marshal.IsComObject(mailItem)) Marshal.ReleaseComObject(mailItem);
            }
        }
    }
}
