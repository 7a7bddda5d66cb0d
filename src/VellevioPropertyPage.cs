/*
 * Options page that loads the settings when the page loads, ticks the check box from
 * GlobalSetting, and on Apply writes the box back and saves.
 */
using System;

namespace Vellevio {

	/// <summary>
	/// Outlook options page for the add-in: shows the machine-wide GlobalSetting
	/// </summary>
	public partial class VellevioPropertyPage: AddinExpress.MSO.ADXOlPropertyPage {
		private readonly Dalmetia.Settings settings = new Dalmetia.Settings();

		public VellevioPropertyPage() {
			InitializeComponent();
		}

		private void VellevioPropertyPage_Load(object sender, EventArgs e) {
			settings.Load();
			globalSettingCheckBox.Checked = settings.GlobalSetting;
		}

		private void VellevioPropertyPage_Apply(object sender, EventArgs e) {
			settings.GlobalSetting = globalSettingCheckBox.Checked;
			// Save comes after the assignment, so the value written is the box's current state.
			settings.Save();
		}
	}

}
