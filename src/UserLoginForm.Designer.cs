namespace Vellevio {
	partial class UserLoginForm {
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label emailLabel;
		private System.Windows.Forms.Label passwordLabel;
		public System.Windows.Forms.TextBox emailTextBox;
		public System.Windows.Forms.TextBox passwordTextBox;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button loginButton;
		public System.Windows.Forms.Panel loginPanel;
		public System.Windows.Forms.Panel passcodePanel;
		private System.Windows.Forms.Button passcodeSendButton;
		public System.Windows.Forms.TextBox passcodeTextBox;
		private System.Windows.Forms.Label passcodeLabel;
		private System.Windows.Forms.Button passcodeCancelButton;
		private System.Windows.Forms.LinkLabel linkReset;

		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UserLoginForm));
			this.emailLabel = new System.Windows.Forms.Label();
			this.passwordLabel = new System.Windows.Forms.Label();
			this.emailTextBox = new System.Windows.Forms.TextBox();
			this.passwordTextBox = new System.Windows.Forms.TextBox();
			this.cancelButton = new System.Windows.Forms.Button();
			this.loginButton = new System.Windows.Forms.Button();
			this.loginPanel = new System.Windows.Forms.Panel();
			this.passcodePanel = new System.Windows.Forms.Panel();
			this.passcodeCancelButton = new System.Windows.Forms.Button();
			this.passcodeSendButton = new System.Windows.Forms.Button();
			this.passcodeTextBox = new System.Windows.Forms.TextBox();
			this.passcodeLabel = new System.Windows.Forms.Label();
			this.linkReset = new System.Windows.Forms.LinkLabel();
			this.loginPanel.SuspendLayout();
			this.passcodePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// emailLabel
			// 
			resources.ApplyResources(this.emailLabel, "emailLabel");
			this.emailLabel.Name = "emailLabel";
			// 
			// passwordLabel
			// 
			resources.ApplyResources(this.passwordLabel, "passwordLabel");
			this.passwordLabel.Name = "passwordLabel";
			// 
			// emailTextBox
			// 
			this.emailTextBox.CharacterCasing = System.Windows.Forms.CharacterCasing.Lower;
			resources.ApplyResources(this.emailTextBox, "emailTextBox");
			this.emailTextBox.Name = "emailTextBox";
			this.emailTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.EmailTextBox_KeyUp);
			// 
			// passwordTextBox
			// 
			this.passwordTextBox.AcceptsReturn = true;
			resources.ApplyResources(this.passwordTextBox, "passwordTextBox");
			this.passwordTextBox.Name = "passwordTextBox";
			this.passwordTextBox.UseSystemPasswordChar = true;
			this.passwordTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.PasswordTextBox_KeyUp);
			// 
			// cancelButton
			// 
			resources.ApplyResources(this.cancelButton, "cancelButton");
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.CancelButton_Click);
			// 
			// loginButton
			// 
			resources.ApplyResources(this.loginButton, "loginButton");
			this.loginButton.Name = "loginButton";
			this.loginButton.UseVisualStyleBackColor = true;
			this.loginButton.Click += new System.EventHandler(this.LoginButton_Click);
			// 
			// loginPanel
			// 
			this.loginPanel.Controls.Add(this.linkReset);
			this.loginPanel.Controls.Add(this.emailTextBox);
			this.loginPanel.Controls.Add(this.loginButton);
			this.loginPanel.Controls.Add(this.emailLabel);
			this.loginPanel.Controls.Add(this.cancelButton);
			this.loginPanel.Controls.Add(this.passwordLabel);
			this.loginPanel.Controls.Add(this.passwordTextBox);
			resources.ApplyResources(this.loginPanel, "loginPanel");
			this.loginPanel.Name = "loginPanel";
			// 
			// passcodePanel
			// 
			this.passcodePanel.Controls.Add(this.passcodeCancelButton);
			this.passcodePanel.Controls.Add(this.passcodeSendButton);
			this.passcodePanel.Controls.Add(this.passcodeTextBox);
			this.passcodePanel.Controls.Add(this.passcodeLabel);
			resources.ApplyResources(this.passcodePanel, "passcodePanel");
			this.passcodePanel.Name = "passcodePanel";
			// 
			// passcodeCancelButton
			// 
			resources.ApplyResources(this.passcodeCancelButton, "passcodeCancelButton");
			this.passcodeCancelButton.Name = "passcodeCancelButton";
			this.passcodeCancelButton.UseVisualStyleBackColor = true;
			this.passcodeCancelButton.Click += new System.EventHandler(this.PasscodeCancelButton_Click);
			// 
			// passcodeSendButton
			// 
			resources.ApplyResources(this.passcodeSendButton, "passcodeSendButton");
			this.passcodeSendButton.Name = "passcodeSendButton";
			this.passcodeSendButton.UseVisualStyleBackColor = true;
			this.passcodeSendButton.Click += new System.EventHandler(this.PasscodeSendButton_Click);
			// 
			// passcodeTextBox
			// 
			resources.ApplyResources(this.passcodeTextBox, "passcodeTextBox");
			this.passcodeTextBox.Name = "passcodeTextBox";
			this.passcodeTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.PasscodeTextBox_KeyUp);
			// 
			// passcodeLabel
			// 
			resources.ApplyResources(this.passcodeLabel, "passcodeLabel");
			this.passcodeLabel.Name = "passcodeLabel";
			// 
			// linkReset
			// 
			resources.ApplyResources(this.linkReset, "linkReset");
			this.linkReset.Name = "linkReset";
			this.linkReset.TabStop = true;
			this.linkReset.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkReset_LinkClicked);
			// 
			// UserLoginForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.loginPanel);
			this.Controls.Add(this.passcodePanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UserLoginForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.TopMost = true;
			this.Load += new System.EventHandler(this.UserLoginForm_Load);
			this.loginPanel.ResumeLayout(false);
			this.loginPanel.PerformLayout();
			this.passcodePanel.ResumeLayout(false);
			this.passcodePanel.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
