using System.Windows.Forms;

namespace Vellevio {

	/// <summary>
	/// About dialog: the caller fills in the signed-in user and the add-in version
	/// </summary>
	public partial class AboutForm: Form {
		public AboutForm() {
			InitializeComponent();
			aboutLabel.Text = Properties.Resources.LabelAboutVellevio;
		}
	}

}
