namespace Vellevio {
	partial class AboutForm {
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label aboutLabel;
		private System.Windows.Forms.Label userLabel;
		private System.Windows.Forms.Label versionLabel;
		public System.Windows.Forms.Label userId;
		public System.Windows.Forms.Label addinVersion;
		private System.Windows.Forms.Button okButton;

		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
			this.aboutLabel = new System.Windows.Forms.Label();
			this.userLabel = new System.Windows.Forms.Label();
			this.userId = new System.Windows.Forms.Label();
			this.versionLabel = new System.Windows.Forms.Label();
			this.addinVersion = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// aboutLabel
			// 
			resources.ApplyResources(this.aboutLabel, "aboutLabel");
			this.aboutLabel.Name = "aboutLabel";
			// 
			// userLabel
			// 
			resources.ApplyResources(this.userLabel, "userLabel");
			this.userLabel.Name = "userLabel";
			// 
			// userId
			// 
			resources.ApplyResources(this.userId, "userId");
			this.userId.Name = "userId";
			// 
			// versionLabel
			// 
			resources.ApplyResources(this.versionLabel, "versionLabel");
			this.versionLabel.Name = "versionLabel";
			// 
			// addinVersion
			// 
			resources.ApplyResources(this.addinVersion, "addinVersion");
			this.addinVersion.Name = "addinVersion";
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			resources.ApplyResources(this.okButton, "okButton");
			this.okButton.Name = "okButton";
			this.okButton.UseVisualStyleBackColor = true;
			// 
			// AboutForm
			// 
			this.AcceptButton = this.okButton;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.okButton;
			this.Controls.Add(this.aboutLabel);
			this.Controls.Add(this.userLabel);
			this.Controls.Add(this.userId);
			this.Controls.Add(this.versionLabel);
			this.Controls.Add(this.addinVersion);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
