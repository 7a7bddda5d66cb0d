namespace Vellevio
{
    partial class VellevioComposeForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VellevioComposeForm));
            this.flowPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.encryptButton = new System.Windows.Forms.Button();
            this.deliveryComboBox = new System.Windows.Forms.ComboBox();
            this.recipientsLabel = new System.Windows.Forms.Label();
            this.cantLabel = new System.Windows.Forms.Label();
            this.ignoreDeliveryCheckBox = new System.Windows.Forms.CheckBox();
            this.flowPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowPanel
            // 
            this.flowPanel.Controls.Add(this.encryptButton);
            this.flowPanel.Controls.Add(this.deliveryComboBox);
            this.flowPanel.Controls.Add(this.recipientsLabel);
            this.flowPanel.Controls.Add(this.cantLabel);
            this.flowPanel.Controls.Add(this.ignoreDeliveryCheckBox);
            this.flowPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowPanel.Name = "flowPanel";
            // 
            // encryptButton
            // 
            resources.ApplyResources(this.encryptButton, "encryptButton");
            this.encryptButton.Name = "encryptButton";
            this.encryptButton.UseVisualStyleBackColor = false;
            this.encryptButton.Click += new System.EventHandler(this.EncryptButton_Click);
            // 
            // deliveryComboBox
            // 
            resources.ApplyResources(this.deliveryComboBox, "deliveryComboBox");
            this.deliveryComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.deliveryComboBox.Name = "deliveryComboBox";
            this.deliveryComboBox.SelectionChangeCommitted += new System.EventHandler(this.DeliveryComboBox_SelectionChangeCommitted);
            // 
            // recipientsLabel
            // 
            resources.ApplyResources(this.recipientsLabel, "recipientsLabel");
            this.recipientsLabel.AutoSize = true;
            this.recipientsLabel.Name = "recipientsLabel";
            this.recipientsLabel.Visible = false;
            // 
            // cantLabel
            // 
            resources.ApplyResources(this.cantLabel, "cantLabel");
            this.cantLabel.AutoSize = true;
            this.cantLabel.Name = "cantLabel";
            this.cantLabel.Visible = false;
            // 
            // ignoreDeliveryCheckBox
            // 
            resources.ApplyResources(this.ignoreDeliveryCheckBox, "ignoreDeliveryCheckBox");
            this.ignoreDeliveryCheckBox.AutoSize = true;
            this.ignoreDeliveryCheckBox.Name = "ignoreDeliveryCheckBox";
            this.ignoreDeliveryCheckBox.Visible = false;
            this.ignoreDeliveryCheckBox.CheckedChanged += new System.EventHandler(this.IgnoreDeliveryCheckBox_CheckedChanged);
            // 
            // VellevioComposeForm
            // 
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.flowPanel);
            this.Name = "VellevioComposeForm";
            this.ADXBeforeFormShow += new AddinExpress.OL.ADXOlForm.BeforeFormShow_EventHandler(this.VellevioComposeForm_ADXBeforeFormShow);
            this.flowPanel.ResumeLayout(false);
            this.flowPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.FlowLayoutPanel flowPanel;
        private System.Windows.Forms.Button encryptButton;
        private System.Windows.Forms.ComboBox deliveryComboBox;
        private System.Windows.Forms.Label recipientsLabel;
        private System.Windows.Forms.Label cantLabel;
        private System.Windows.Forms.CheckBox ignoreDeliveryCheckBox;
    }
}
