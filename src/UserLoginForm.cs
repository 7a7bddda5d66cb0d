using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Vellevio {

	/// <summary>
	/// Modal form for Vellevio login to check credentials
	/// </summary>
	public partial class UserLoginForm: Form {
		private string challenge;

		/// <summary>
		/// Property challenge for returned challenge
		/// </summary>
		public string Challenge {
			get {
				return challenge;
			}
			set { challenge = value; }
		}

		/// <summary>
		/// Default constructor for modal login form
		/// </summary>
		public UserLoginForm() {
			InitializeComponent();
			challenge = "";
		}

		/// <summary>
		/// Custom constructor for modal login form
		/// </summary>
		/// <param name="reason">Text appended to the form title</param>
		public UserLoginForm(string reason = null) {
			InitializeComponent();
			challenge = "";
			if(reason != null) {
				Text += " " + reason;
			}
		}

		/// <summary>
		/// Form open event handler
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="e">Event arguments</param>
		private void UserLoginForm_Load(object sender, EventArgs e) {
			// The passcode panel takes the login panel's position so the two can swap in place.
			// Only one of them is visible at a time.
			passcodePanel.Location = loginPanel.Location;
			passcodePanel.Visible = false;
			loginPanel.Visible = true;
			ActiveControl = emailTextBox;
			passwordTextBox.Text = "";
			passcodeTextBox.Text = "";
			// The stored email is prefilled, and focus skips ahead to the password box.
			if(!String.IsNullOrEmpty(AddinModule.CurrentInstance.User.Email)) {
				emailTextBox.Text = AddinModule.CurrentInstance.User.Email;
				ActiveControl = passwordTextBox;
			}
			Show();
		}

		/// <summary>
		/// Helper function to do login seperately from events for credentials
		/// </summary>
		private async Task PerformLogin() {
			// Now only disable login panel
			passcodePanel.Visible = true;
			// The passcode panel appears before the login request returns, so the user can type
			// the code while waiting.
			loginPanel.Visible = false;
			ActiveControl = passcodeTextBox;
			var result = await Login();
			// A null result means Login threw. It is handled like a rejected login: back to the
			// first panel with both secret fields cleared.
			if(result == null || !result.Success) {
				passcodePanel.Visible = false;
				loginPanel.Visible = true;
				ActiveControl = emailTextBox;
				passwordTextBox.Text = "";
				passcodeTextBox.Text = "";
			}
		}

		/// <summary>
		/// Login button press event handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private async void LoginButton_Click(object sender, EventArgs e) {
			// we should wait here, who waits shouldn't
			await PerformLogin();
		}

		/// <summary>
		/// Cancel button press event handler
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void CancelButton_Click(object sender, EventArgs e) {
			DialogResult = DialogResult.Abort;
		}

		/// <summary>
		/// On Email TextBox key up cancel or focual to password input
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void EmailTextBox_KeyUp(object sender, KeyEventArgs e) {
			if(e.KeyCode == Keys.Return) {
				ActiveControl = passwordTextBox;
				passcodePanel.Visible = false;
				loginPanel.Visible = true;
			}
			else if(e.KeyCode == Keys.Escape) {
				// Escape from the email box marks the user as logged out before aborting the
				// dialog.
				AddinModule.CurrentInstance.User.LoggedInToBackend = false;
				passwordTextBox.Text = "";
				passcodeTextBox.Text = "";
				DialogResult = DialogResult.Abort;
			}
		}

		/// <summary>
		/// On Password Textbox key up cancel or test login
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private async void PasswordTextBox_KeyUp(object sender, KeyEventArgs e) {
			if(e.KeyCode == Keys.Return) {
				await PerformLogin();
			}
			else if(e.KeyCode == Keys.Escape) {
				AddinModule.CurrentInstance.User.LoggedInToBackend = false;
				passwordTextBox.Text = "";
				DialogResult = DialogResult.Abort;
			}
		}

		private async void PasscodeSendButton_Click(object sender, EventArgs e) {
			if((await ValidateOneTimePassword(challenge, passcodeTextBox.Text)).Success) {
				DialogResult = DialogResult.OK;
			}
			else {
				passcodePanel.Visible = false;
				loginPanel.Visible = true;
				ActiveControl = emailTextBox;
				passwordTextBox.Text = "";
				passcodeTextBox.Text = "";
			}
		}

		private async void PasscodeTextBox_KeyUp(object sender, KeyEventArgs e) {
			if(e.KeyCode == Keys.Return) {
				// A failed passcode entered with Return closes the dialog with Cancel. The send
				// button instead goes back to the login panel.
				if((await ValidateOneTimePassword(challenge, passcodeTextBox.Text)).Success) {
					DialogResult = DialogResult.OK;
				}
				else {
					passwordTextBox.Text = "";
					passcodeTextBox.Text = "";
					DialogResult = DialogResult.Cancel;
				}

			}
			else if(e.KeyCode == Keys.Escape) {
				passwordTextBox.Text = "";
				passcodeTextBox.Text = "";
				DialogResult = DialogResult.Abort;
			}
		}

		private void PasscodeCancelButton_Click(object sender, EventArgs e) {
			passwordTextBox.Text = "";
			passcodeTextBox.Text = "";
			DialogResult = DialogResult.Cancel;

		}

		public async Task<ResponseOtpValidate> ValidateOneTimePassword(string challenge, string passcode) {
			var result = await AddinModule.CurrentInstance.User.ApiOtpValidate(challenge, passcode);
			if(result.Success) {
				var handler = new JwtSecurityTokenHandler();
				// The payload must hold a "user" object with a "token" field, and a missing claim
				// throws here. The token is only decoded; no signature is checked.
				var decodedToken = handler.ReadJwtToken(result.Token);
				JObject user = (JObject) decodedToken.Payload["user"];
				AddinModule.CurrentInstance.User.Token = (string) user["token"];
				AddinModule.CurrentInstance.User.JwtToken = result.Token;
				AddinModule.CurrentInstance.User.JwtRefreshToken = result.RefreshToken;
				// The tokens are persisted before LoggedInToBackend is set below.
				AddinModule.CurrentInstance.User.SaveToRegistry();
			}
			else {
				passcodePanel.Visible = false;
				loginPanel.Visible = true;
				ActiveControl = emailTextBox;
			}
			// LoggedInToBackend follows the validation result on both paths.
			AddinModule.CurrentInstance.User.LoggedInToBackend = result.Success;
			return result;
		}

		public async Task<Response> Login() {
			try {
				AddinModule.CurrentInstance.User.Email = emailTextBox.Text;
				AddinModule.CurrentInstance.User.Password = passwordTextBox.Text;
				// Email and password are stored before the request, so they persist even when the
				// login fails.
				AddinModule.CurrentInstance.User.SaveToRegistry();
				var result = await AddinModule.CurrentInstance.User.ApiLogin();
				if(result.Success) {
					// The challenge is kept for the passcode step.
					Challenge = result.Challenge;
				}
				return result;
			}
			catch(Exception) {
				return null;
			}
		}

		private void linkReset_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			MessageBox.Show(Properties.Resources.ResetFlow, "Vellevio");
			// The email is URL-encoded so characters such as '+' and '@' survive in the query
			// string.
			Process.Start("https://app.vendor.example/resetpassword?u=" + WebUtility.UrlEncode(AddinModule.CurrentInstance.User.Email));
			Close();
		}
	}

}
