namespace Vellevio
{
    partial class VellevioStatusForm
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VellevioStatusForm));
            this.encryptMailStatusLabel = new System.Windows.Forms.Label();
            this.buttonRefresh = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // encryptMailStatusLabel
            // 
            resources.ApplyResources(this.encryptMailStatusLabel, "encryptMailStatusLabel");
            this.encryptMailStatusLabel.Name = "encryptMailStatusLabel";
            // 
            // buttonRefresh
            // 
            resources.ApplyResources(this.buttonRefresh, "buttonRefresh");
            this.buttonRefresh.Name = "buttonRefresh";
            this.buttonRefresh.UseVisualStyleBackColor = true;
            this.buttonRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
            // 
            // VellevioStatusForm
            // 
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.Controls.Add(this.buttonRefresh);
            this.Controls.Add(this.encryptMailStatusLabel);
            this.DoubleBuffered = true;
            this.ForeColor = System.Drawing.SystemColors.ControlText;
            this.Name = "VellevioStatusForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.ADXBeforeFormShow += new AddinExpress.OL.ADXOlForm.BeforeFormShow_EventHandler(this.EncryptedMailStatusForm_ADXBeforeFormShow);
            this.ADXAfterFormShow += new AddinExpress.OL.ADXOlForm.AfterFormShow_EventHandler(this.EncryptedMailStatusForm_ADXAfterFormShow);
            this.ADXSelectionChange += new AddinExpress.OL.ADXOlForm.SelectionChange_EventHandler(this.EncryptedMailStatus_ADXSelectionChange);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label encryptMailStatusLabel;
        private System.Windows.Forms.Button buttonRefresh;
    }
}
