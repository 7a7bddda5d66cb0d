namespace Vellevio {
	partial class VellevioPropertyPage {
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.CheckBox globalSettingCheckBox;

		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VellevioPropertyPage));
			this.globalSettingCheckBox = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// globalSettingCheckBox
			// 
			resources.ApplyResources(this.globalSettingCheckBox, "globalSettingCheckBox");
			this.globalSettingCheckBox.Name = "globalSettingCheckBox";
			this.globalSettingCheckBox.UseVisualStyleBackColor = true;
			// 
			// VellevioPropertyPage
			// 
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.globalSettingCheckBox);
			this.Name = "VellevioPropertyPage";
			this.Load += new System.EventHandler(this.VellevioPropertyPage_Load);
			this.Apply += new System.EventHandler(this.VellevioPropertyPage_Apply);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
