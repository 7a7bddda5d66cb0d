/*
 * Holds one mail user's credentials and session tokens for a backend API, keeps them in the
 * current user's registry encrypted with the account SID, and turns encrypted messages from that
 * backend into ordinary inbox items in Outlook. Each Api method builds a RestSharp request to
 * AddinModule.CurrentInstance.API_URL, and the data calls first await KeepSessionAlive, which
 * refreshes the JWT or falls back to a token login and then the add-in's interactive login. The
 * LoggedInToBackend and HideEncryptedMail setters mirror their value into the ribbon controls. New
 * tokens are written back through SaveToRegistry, and 401 or 488 replies usually call
 * ClearRegistry(true), dropping password and tokens but keeping the email. GetVellevioMail reads a
 * message's metadata, CreateVellevioMail downloads its parts and builds the inbox item, and only
 * then is the original moved to deleted items.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading.Tasks;
using System.Security.Principal;
using Microsoft.Win32;
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.Outlook;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net.Http;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Tokens.Jwt;


namespace Vellevio.Dalmetia {
    public class VellevioUser {

        /// <summary>
        /// Backing fields for the two properties below; they are written through the properties so
        /// the ribbon stays in step with them.
        /// </summary>
        private bool _hideEncryptedMail = false;
        private bool _loggedIn = false; 

        /// <summary>
        /// The customer delivery options as JSON array text, as serialized by
        /// ApiCustomerDeliveryOptions; stored in registry value data6 and parsed again by
        /// LoadFromRegistry. Empty means none have been fetched or loaded yet.
        /// </summary>
        private string DeliveryOptions = "";

        /// <summary>
        /// Values match the integer "type" field of each attachment entry in the outbound reply,
        /// which GetVellevioMail casts straight to this enum: 1 is the HTML body, 2 a file
        /// attachment.
        /// </summary>
        public enum AttachmentType
        {
            BODY = 1, ATTACHMENT = 2
        }

        /// <summary>
        /// One recipient of a rebuilt mail. Type holds an OlMailRecipientType value as an int and
        /// stays olTo when the reply gives no type.
        /// </summary>
        public class PRecipient
        {
            public string DisplayName;
            public string Email;
            public int Type;

            public PRecipient()
            {
                DisplayName = "";
                Email = "";
                Type = (int)OlMailRecipientType.olTo;
            }
        }

        /// <summary>
        /// One downloadable part of an encrypted message. As a struct it is copied by value, so
        /// CreateVellevioMail writes TempPath through attachments[i] to keep the path in the array
        /// that its finally block reads.
        /// </summary>
        public struct Attachment
        {
            public string Location;
            public string Name;
            public string CID;
            public string Token;
            public AttachmentType Type;
            /// <summary>
            /// Filled only by CreateVellevioMail, which downloads the part to this file and deletes
            /// it again in its finally block.
            /// </summary>
            public string TempPath;
        }

        /// <summary>
        /// The SID string is the key passed to Encrypter for every stored secret, so values written
        /// under one Windows account are decrypted with that same account's SID.
        /// </summary>
        public SecurityIdentifier UserSID { set; get; }
        public string Email { set; get; }
        public string Password { set; get; }
        /// <summary>
        /// Long-lived login token, sent as x-token to /v1/user/tlogin; it is replaced by the
        /// "token" claim of the "user" object inside each new JWT.
        /// </summary>
        public string Token { set; get; }

        /// <summary>
        /// JwtToken is sent as x-token to the data endpoints; JwtRefreshToken is sent to
        /// /v1/jwt/refresh to get a new pair of both.
        /// </summary>
        public string JwtToken { set; get; }
        public string JwtRefreshToken { set; get; }

        public bool HideEncryptedMail {
            get
            {
                return _hideEncryptedMail;
            }

            // Besides storing the value, the setter presses or releases the ribbon hide checkbox;
            // any exception there is only logged, so the flag is set either way.
            set
            {
                _hideEncryptedMail = value;
                try
                {
                    AddinModule.CurrentInstance.adxRibbonHideCheckBox.Pressed = value;
                }
                catch (Exception e) { EventLogger.Error("VellevioUser::HideEncryptedMail could not set checkbox value. Exp : " + e.Message); }
            }
        }

        public bool LoggedInToBackend
        {
            get
            {
                return _loggedIn;
            }

            // Switches login and logout buttons, the login checkbox and the user label to match.
            // InitFolders runs only on the false-to-true change, so setting true again while
            // already logged in, as KeepSessionAlive does on every call with a valid JWT, does not
            // re-run it.
            set
            {
                bool old = _loggedIn;
                _loggedIn = value;

                try
                {
                    AddinModule.CurrentInstance.adxRibbonLoginButton.Visible = !value;
                    AddinModule.CurrentInstance.adxRibbonLogoutButton.Visible = value;
                    AddinModule.CurrentInstance.adxRibbonLoginCheckBox.Pressed = value;
                    // The caption is rebuilt from the current Email on every set, also when
                    // logging out, when the label is then hidden.
                    AddinModule.CurrentInstance.adxRibbonLabelUser.Caption = Properties.Resources.User + ": " + Email;
                    AddinModule.CurrentInstance.adxRibbonLabelUser.Visible = value;

                    if (value && !old)
                    {
                        AddinModule.CurrentInstance.InitFolders();
                    }
                }
                catch (Exception e) { EventLogger.Error("VellevioUser::LoggedInToBackend could not set button visibility. Exp : " + e.Message); }
            }
        }

        public bool SendAllMailsEncrypted { set; get; }
        public string URL { set; get; }

        /// <summary>
        /// Challenge data keyed by string; ConcurrentDictionary allows access from several threads
        /// without an outer lock.
        /// </summary>
        public ConcurrentDictionary<string, ChallengeData> challenges = new ConcurrentDictionary<string, ChallengeData>();

        /// <summary>
        /// deliveryPrio and deliveryLabels are parallel arrays: index 0 is null in both, and each
        /// later index pairs a delivery option's queues string with its title. InitDeliveryOptions
        /// replaces both at once, so their lengths stay equal; the defaults give one option.
        /// </summary>
        public string[] deliveryPrio = { null, "cert,notification" };
        public string[] deliveryLabels = { null, "Vellevio" };

        /// <summary>
        /// The SID is set first because LoadFromRegistry needs it as the decryption key;
        /// LoggedInToBackend is set false so the ribbon starts logged out before the stored values
        /// are loaded.
        /// </summary>
        public VellevioUser()
        {
            this.UserSID = CurrentUserSid();
            this.LoggedInToBackend = false;

            LoadFromRegistry();
        }

        /// <summary>
        /// Builds a user from given credentials without reading the registry or touching the
        /// ribbon; the JWTs stay null until a login fills them.
        /// </summary>
        public VellevioUser(String email, String password, String token)
        {
            this.UserSID = CurrentUserSid();
            this.Email = email;
            this.Password = password;
            this.Token = token;
        }

        /// <summary>
        /// The account's SID, the key of the registry secrets. Mono has no WindowsIdentity.User;
        /// there the token is the Unix uid, which has its own SID form.
        /// </summary>
        private static SecurityIdentifier CurrentUserSid()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            try
            {
                return identity.User;
            }
            catch (NotImplementedException)
            {
                return new SecurityIdentifier("S-1-22-1-" + identity.Token);
            }
        }

        /// <summary>
        /// Makes sure a usable session exists before an API call. A JWT with more than a minute
        /// left just marks the user logged in; an expiring JWT with a live refresh token is
        /// refreshed; if the user is still not logged in, a token login follows, and if that fails
        /// the add-in's interactive login runs. Exceptions are logged and swallowed, so callers go
        /// on with whatever JwtToken is set.
        /// </summary>
        public async Task KeepSessionAlive()
        {
            // Returns early only when neither the email/password/token trio is complete nor any
            // JWT is stored; see IsLoginInformationMissing.
            if (IsLoginInformationMissing() == true)
            {
                // No data to make a valid call.
                return;
            }

            try
            {
                if (!string.IsNullOrEmpty(JwtToken) && !string.IsNullOrEmpty(JwtRefreshToken))
                {
                    try
                    {
                        var handler = new JwtSecurityTokenHandler();

                        var jwt = handler.ReadJwtToken(JwtToken);
                        var jwtr = handler.ReadJwtToken(JwtRefreshToken);

                        // The JWT counts as expiring when less than one minute of validity is
                        // left: a token with 30 seconds left is refreshed, one with five minutes
                        // left is used as it is.
                        if (jwt.ValidTo < DateTime.UtcNow.AddMinutes(1))
                        {
                            // Refresh is tried only while the refresh token itself is still valid;
                            // otherwise the user is marked logged out so the token login below
                            // runs.
                            if (jwtr.ValidTo > DateTime.UtcNow)
                            {
                                var resp = await ApiJwtRefresh();
                                if (resp.Success)
                                {
                                    // The new token's payload carries a "user" object whose
                                    // "token" claim replaces Token, so the long-lived token
                                    // follows each refresh.
                                    var payload = handler.ReadJwtToken(resp.Token).Payload;
                                    JObject user = (JObject)payload["user"];

                                    this.Token = (string)user["token"];
                                    this.JwtToken = resp.Token;
                                    this.JwtRefreshToken = resp.RefreshToken;

                                    // The new pair is persisted at once, so the next start of the
                                    // add-in loads the refreshed tokens.
                                    SaveToRegistry();
                                }
                                else
                                {
                                    EventLogger.Information("JwtLogin Failed");
                                }

                                // The flag is set on AddinModule.CurrentInstance.User rather than
                                // on this; the two match only when this object is the add-in's
                                // current user, and the check below reads the same object.
                                AddinModule.CurrentInstance.User.LoggedInToBackend = resp.Success;

                            }
                            else
                            {
                                EventLogger.Information("Refresh token has expired");
                                AddinModule.CurrentInstance.User.LoggedInToBackend = false;
                            }

                        }
                        else
                        {
                            // A JWT with at least a minute left counts as logged in without any
                            // request.
                            AddinModule.CurrentInstance.User.LoggedInToBackend = true;
                        }

                    }
                    catch (Exception ex)
                    {
                        EventLogger.Error("VellevioUser: Error in keepSessionAlive=" + ex.StackTrace + ", API_URL: " + AddinModule.CurrentInstance.API_URL);
                    }
                }
                else
                {
                    EventLogger.Error("VellevioUser: No JwtToken");
                }

                // The fallback runs whenever the flag is false here: after a failed or impossible
                // refresh, after an exception while reading the tokens, or when no JWT pair is
                // stored and the user was not logged in already.
                if (!AddinModule.CurrentInstance.User.LoggedInToBackend)
                {
                    var response = await ApiLoginByToken();
                    if (response.Success)
                    {
                        var tokenHandler = new JwtSecurityTokenHandler();
                        var tokenPayload = tokenHandler.ReadJwtToken(response.Token).Payload;
                        JObject tokenUser = (JObject)tokenPayload["user"];

                        this.Token = (string)tokenUser["token"];
                        this.JwtToken = response.Token;
                        this.JwtRefreshToken = response.RefreshToken;

                        SaveToRegistry();
                    }
                    else
                    {
                        // The add-in's own login; whatever it sets on the flag is kept by the OR
                        // in the assignment below.
                        await AddinModule.CurrentInstance.LoginToBackend(null);
                    }
                    // The logged-in flag follows the token login, or else the interactive login
                    // above.
                    AddinModule.CurrentInstance.User.LoggedInToBackend = response.Success || AddinModule.CurrentInstance.User.LoggedInToBackend;
                }
            }
            catch (Exception ex)
            {
                EventLogger.Error("VellevioUser: Error in keepSessionAlive=" + ex.StackTrace + " [2], API_URL: " + AddinModule.CurrentInstance.API_URL);
            }
        }

        /* Login, using email and password.
         * The API reply is returned, or an empty response on failure.
         * */
        public async Task<ResponseLogin> ApiLogin()
        {
            // SecurityProtocol is process-wide; each Api method here sets TLS 1.2 again before
            // building its client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL);
            client.UserAgent = Utilities.UserAgent();

            var request = new RestRequest("/v1/user/login", Method.POST);
            // Credentials travel in x- headers with an empty body; x-client carries the plugin
            // version.
            request.AddHeader("x-username", Email);
            request.AddHeader("x-password", Password);
            request.AddHeader("x-client", AddinModule.CurrentInstance.PluginVersion);

            try
            {
                IRestResponse<ResponseLogin> result = await client.ExecuteAsync<ResponseLogin>(request);

                // The body is deserialized again with Json.NET rather than using RestSharp's typed
                // result, and the HTTP status is copied onto the object so callers can inspect it.
                if (result.IsSuccessful)
                {
                    var response = JsonConvert.DeserializeObject<ResponseLogin>(result.Content);
                    response.StatusCode = result.StatusCode;
                    return response;
                }
                else if (result.StatusCode == HttpStatusCode.Unauthorized || result.StatusCode == (HttpStatusCode)488)
                {
                    MessageBox.Show(Properties.Resources.InvalidCredentialsPleaseLogin, "Vellevio", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    ClearRegistry(true);
                    EventLogger.Error("VellevioUser: Error in ApiLogin - ExecuteTaskAsync(), API reply: " + result.Content);
                }
                else
                {
                    // Any other failure, such as a server error or no reply, keeps the stored login.
                    MessageBox.Show(Properties.Resources.ErrorUserLogin + " [API 1]", "Vellevio");
                    EventLogger.Error("VellevioUser: Error in ApiLogin - ExecuteTaskAsync(), API reply: " + result.Content);
                }
            }
            catch (WebException ex)
            {
                MessageBox.Show(Properties.Resources.ErrorUserLogin + " [API 2]", "Vellevio");
                EventLogger.Error("VellevioUser: Error in ApiLogin=" + ex.StackTrace);
            }

            // Every handled failure ends here with a default-constructed ResponseLogin; only
            // WebException is caught, other exceptions reach the caller.
            return new ResponseLogin();
        }

        /// <summary>
        /// Logs in with the stored long-lived Token plus email and password and returns a new JWT
        /// pair. Unlike ApiLogin, the body is parsed whatever the HTTP status, and the Success
        /// field in it decides the outcome.
        /// </summary>
        public async Task<ResponseRefresh> ApiLoginByToken()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL);
            client.UserAgent = Utilities.UserAgent();

            var request = new RestRequest("/v1/user/tlogin", Method.POST);
            request.AddHeader("x-username", Email);
            request.AddHeader("x-password", Password);
            request.AddHeader("x-token", Token);
            request.AddHeader("x-client", AddinModule.CurrentInstance.PluginVersion);

            ResponseRefresh res = new ResponseRefresh();

            try
            {
                IRestResponse<ResponseRefresh> result = await client.ExecuteAsync<ResponseRefresh>(request);

                res = JsonConvert.DeserializeObject<ResponseRefresh>(result.Content);
                res.StatusCode = result.StatusCode;

                if (res.Success)
                {
                    return res;
                }
                else
                {
                    // On failure, 401 or 488 asks for a new login and clears stored secrets except
                    // the email; any other status shows a revalidation error and logs the body.
                    if (result.StatusCode == HttpStatusCode.Unauthorized || result.StatusCode == (HttpStatusCode)488)
                    {
                        MessageBox.Show(Properties.Resources.InvalidCredentialsPleaseLogin, "Vellevio");
                        ClearRegistry(true);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.ErrorUserRevalidate, "Vellevio");
                        EventLogger.Error("VellevioUser: Error in ApiLoginByToken - ExecuteTaskAsync(), API reply: " + result.Content);
                    }
                }
            }
            catch (WebException ex)
            {
                EventLogger.Error("VellevioUser: Error in ApiLoginByToken=" + ex.StackTrace);
            }

            // On a failed reply this is the parsed body, so callers see its Success and status; it
            // is still the empty instance when a WebException was thrown before parsing.
            return res;
        }

        /// <summary>
        /// Sends a challenge id and the user's passcode to /v1/otp/validate. No session token is
        /// sent and KeepSessionAlive is not called first; every failure shows a message box and
        /// returns an empty ResponseOtpValidate.
        /// </summary>
        public async Task<ResponseOtpValidate> ApiOtpValidate(String challenge, string passcode)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL);
            client.UserAgent = Utilities.UserAgent();

            var request = new RestRequest("/v1/otp/validate", Method.POST);
            request.AddHeader("x-challenge", challenge);
            request.AddHeader("x-passcode", passcode);

            try
            {
                IRestResponse<ResponseOtpValidate> result = await client.ExecuteAsync<ResponseOtpValidate>(request);

                if (result.IsSuccessful)
                {
                    var response = JsonConvert.DeserializeObject<ResponseOtpValidate>(result.Content);
                    response.StatusCode = result.StatusCode;
                    return response;
                }
                else
                {
                    MessageBox.Show(Properties.Resources.ErrorUserLogin + " [API 4]", "Vellevio");
                    EventLogger.Error("VellevioUser: Error in ApiOtpValidate - ExecuteTaskAsync(), API reply: " + result.Content);

                    // Unathorized clears registry containing logindata and locks out auto relogin.
                    if (result.StatusCode == HttpStatusCode.Unauthorized || result.StatusCode == (HttpStatusCode)488)
                    {
                        ClearRegistry(true);
                        // Setting the flag through the property also switches the ribbon to its
                        // logged-out state.
                        this.LoggedInToBackend = false;
                    }
                }
            }
            catch (WebException ex)
            {
                MessageBox.Show(Properties.Resources.ErrorUserLogin + " [API 5]", "Vellevio");
                EventLogger.Error("VellevioUser: Error in ApiOtpValidate=" + ex.StackTrace);
            }

            return new ResponseOtpValidate();
        }

        /* JWT Refresh token
         * 
         */
        public async Task<ResponseRefresh> ApiJwtRefresh()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL);
            client.UserAgent = Utilities.UserAgent();

            var request = new RestRequest("/v1/jwt/refresh", Method.GET);
            request.AddHeader("x-refresh-token", this.JwtRefreshToken);

            try
            {
                IRestResponse<ResponseRefresh> result = await client.ExecuteAsync<ResponseRefresh>(request);

                if (result.IsSuccessful)
                {
                    var response = JsonConvert.DeserializeObject<ResponseRefresh>(result.Content);
                    response.StatusCode = result.StatusCode;
                    return response;
                }
                else
                {
                    EventLogger.Error("VellevioUser: Error in ApiJwtRefresh - ExecuteTaskAsync() : " + result.StatusCode.ToString());

                    if (result.StatusCode == HttpStatusCode.Unauthorized || result.StatusCode == (HttpStatusCode)488)
                    {
                        this.LoggedInToBackend = false;
                    }
                }
            }
            catch (WebException ex)
            {
                EventLogger.Error("VellevioUser: Error in ApiJwtRefresh=" + ex.StackTrace);
            }

            return new ResponseRefresh();
        }

        /// <summary>
        /// Asks which delivery options apply to the given recipient addresses, sent comma-joined in
        /// one header; for example {"a", "b"} is sent as "a,b".
        /// </summary>
        public async Task<ResponseDelivery> ApiDeliveryOptions(string[] recipients)
        {
            // KeepSessionAlive runs first so JwtToken is as fresh as possible when copied into
            // x-token below.
            await KeepSessionAlive();
            
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL);
            client.UserAgent = Utilities.UserAgent();

            var request = new RestRequest("/v1/user/deliveryoptions", Method.GET);
            request.AddHeader("x-token", this.JwtToken);
            request.AddHeader("x-emails", string.Join(",", recipients));

            try
            {
                IRestResponse<ResponseDelivery> result = await client.ExecuteAsync<ResponseDelivery>(request);

                if (result.IsSuccessful)
                {
                    var response = JsonConvert.DeserializeObject<ResponseDelivery>(result.Content);
                    response.StatusCode = result.StatusCode;
                    return response;
                }
                else
                {
                    EventLogger.Error("VellevioUser: Error in ApiDeliveryOptions - ExecuteTaskAsync()");

                    // Unathorized clears registry containing logindata and locks out auto relogin.
                    if (result.StatusCode == HttpStatusCode.Unauthorized || result.StatusCode == (HttpStatusCode)488)
                    {
                        ClearRegistry(true);
                        this.LoggedInToBackend = false;
                    }
                }
            }
            catch (WebException ex)
            {
                EventLogger.Error("VellevioUser: Error in ApiDeliveryOptions=" + ex.StackTrace);
            }

            return new ResponseDelivery();
        }

        /// <summary>
        /// Rebuilds deliveryLabels and deliveryPrio from a JSON array of objects with title and
        /// queues. Both lists start with null so index 0 stays the no-option entry, and an entry
        /// missing either field is skipped in both, which keeps the indexes paired. Example:
        /// [{title:"A",queues:"q1"},{title:"B"}] gives labels {null,"A"} and prio {null,"q1"}. A
        /// null array leaves the current arrays untouched.
        /// </summary>
        private void InitDeliveryOptions(JArray delivery)
        {
            MLog.log("DEBUG :: InitDeliveryOptions - Called");
            if (delivery != null)
            {
                List<string> listPrio = new List<string>();
                List<string> listLabel = new List<string>();
                listPrio.Add(null);
                listLabel.Add(null);
                foreach (var d in delivery)
                {
                    // The ?. operator gives null when a key is absent, which the check below
                    // relies on to skip the entry.
                    var title = d["title"]?.ToString();
                    var queues = d["queues"]?.ToString();
                    MLog.log("DEBUG :: InitDeliveryOptions - Title : " + title + ", Queues : " + queues);


                    if (title != null && queues != null)
                    {
                        listLabel.Add(title);
                        listPrio.Add(queues);
                    }
                }

                this.deliveryLabels = listLabel.ToArray();
                this.deliveryPrio = listPrio.ToArray();
            }
        }

        /// <summary>
        /// Fetches the customer's delivery options with x-spf-filter set to "1", keeps them as JSON
        /// in DeliveryOptions and the registry, and rebuilds the label and prio arrays from them.
        /// </summary>
        public async Task<ResponseDelivery> ApiCustomerDeliveryOptions()
        {
            await KeepSessionAlive();
            MLog.log("DEBUG :: ApiCustomerDeliveryOptions - Called");

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL);
            client.UserAgent = Utilities.UserAgent();

            var request = new RestRequest("/v1/customer/deliveryoptions", Method.GET);
            request.AddHeader("x-token", this.JwtToken);
            request.AddHeader("x-spf-filter", "1");

            try
            {
                // ConfigureAwait(false) lets the code after this await continue on a thread-pool
                // thread rather than the caller's context.
                IRestResponse<ResponseDelivery> result = await client.ExecuteAsync<ResponseDelivery>(request).ConfigureAwait(false);

                if (result.IsSuccessful)
                {
                    var resp = JsonConvert.DeserializeObject<ResponseDelivery>(result.Content);
                    resp.StatusCode = result.StatusCode;
                    MLog.log("DEBUG :: ApiCustomerDeliveryOptions - API Reply. Success = " + resp.Success);
                    if (resp.Success)
                    {
                        var delivery = resp.Delivery as JArray;
                        // The text saved here is the same array that is then loaded into the
                        // arrays, and LoadFromRegistry parses it back the same way on the next
                        // start.
                        this.DeliveryOptions = JsonConvert.SerializeObject(resp.Delivery);
                        MLog.log("DEBUG :: ApiCustomerDeliveryOptions - API Reply. JSON Reply = " + this.DeliveryOptions);
                        SaveToRegistry();
                        this.InitDeliveryOptions(delivery);
                    }
                    // A parsed reply is returned even when Success is false; the stored options
                    // are then left unchanged.
                    return resp;
                }
                else
                {
                    EventLogger.Error("VellevioUser: Error in ApiCustomerDeliveryOptions - ExecuteTaskAsync() : " + result.StatusCode.ToString());

                    // Unathorized clears registry containing logindata and locks out auto relogin.
                    if (result.StatusCode == HttpStatusCode.Unauthorized || result.StatusCode == (HttpStatusCode)488)
                    {
                        ClearRegistry(true);
                        this.LoggedInToBackend = false;
                    }
                }
            }
            catch (WebException ex)
            {
                EventLogger.Error("VellevioUser: Error in ApiCustomerDeliveryOptions=" + ex.StackTrace);
            }

            return new ResponseDelivery();
        }

        /// <summary>
        /// Gets the status of a message by its token. It returns an empty ResponseStatus when no
        /// JWT or no token is present, catches every exception and writes to MLog rather than
        /// EventLogger; a 401 or 488 is only logged, without clearing the registry or changing the
        /// login flag.
        /// </summary>
        public async Task<ResponseStatus> ApiMailStatus(string token)
        {
            await KeepSessionAlive();

            if (string.IsNullOrEmpty(this.JwtToken) || string.IsNullOrEmpty(token))
            {
                return new ResponseStatus();
            }

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL);
            client.UserAgent = Utilities.UserAgent();

            var request = new RestRequest("/v1/outbound/status", Method.GET);
            request.AddHeader("x-token", this.JwtToken);
            request.AddHeader("x-imtoken", token);

            try
            {
                IRestResponse<ResponseStatus> result = await client.ExecuteAsync<ResponseStatus>(request);

                if (result.IsSuccessful)
                {
                    ResponseStatus response = JsonConvert.DeserializeObject<ResponseStatus>(result.Content);
                    response.StatusCode = result.StatusCode;
                    return response;
                } else
                {
                    if (result.StatusCode == HttpStatusCode.Unauthorized || result.StatusCode == (HttpStatusCode)488)
                    {
                        MLog.log("No Access");
                    }
                }
            } catch (Exception ex)
            {
                MLog.log(ex.Message);
            }

            return new ResponseStatus();
        }

        /// <summary>
        /// Fetches an encrypted message's metadata by its token, reads sender, subject, recipients
        /// and attachment entries from the JSON, then rebuilds the mail in the inbox through
        /// CreateVellevioMail. The encryption key is only passed on for the part downloads. The
        /// parsed reply is returned whatever happened to the mail items, so Success reflects the
        /// API call, not the rebuild.
        /// </summary>
        public async Task<Response> GetVellevioMail(string entryID, string message_token, string encryption_key, DateTime recieved)
        {
            await KeepSessionAlive();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL);
            client.UserAgent = Utilities.UserAgent();

            var request = new RestRequest("/v1/outbound2/", Method.GET);
            request.AddHeader("x-token", this.JwtToken);
            request.AddHeader("x-omtoken", message_token);

            ResponseOutbound res = new ResponseOutbound();
            try
            {
                IRestResponse<ResponseOutbound> result = await client.ExecuteAsync<ResponseOutbound>(request);

                // The body is parsed whatever the HTTP status; the Success field inside it decides
                // whether the mail is rebuilt.
                res = JsonConvert.DeserializeObject<ResponseOutbound>(result.Content);
                res.StatusCode = result.StatusCode;

                if (res.Success)
                {
                    var message = res.Outbound as JObject;
                    if (message != null)
                    {
                        String sender = "";
                        String sender_name = "";
                        String subject = "";

                        // A missing sender, sender_name or subject falls back to an empty string.
                        if (message["sender"] != null)
                        {
                            sender = message["sender"].ToString();
                        }
                        
                        if (message["sender_name"] != null)
                        {
                            sender_name = message["sender_name"].ToString();
                        }
                        
                        if (message["subject"] != null)
                        {
                            subject = message["subject"].ToString();
                        }
                        List<PRecipient> recipients = new List<PRecipient>();
                        var recp = message["recipients"];
                        if (recp != null)
                        {
                            // Recipients without an "email" key are skipped; "type", when present,
                            // is parsed as an int OlMailRecipientType value, else the olTo default
                            // stays.
                            foreach (var o in recp)
                            {
                                if (o["email"] != null)
                                {
                                    var rec = new PRecipient();
                                    rec.Email = o["email"].ToString();

                                    if (o["displayname"] != null)
                                    {
                                        rec.DisplayName = o["displayname"].ToString();
                                    }

                                    if (o["type"] != null)
                                    {
                                        rec.Type = int.Parse(o["type"].ToString());
                                    }

                                    recipients.Add(rec);
                                }
                            }
                        }
                        List<Attachment> attachments = new List<Attachment>();

                        var attachmentEntries = message["attachments"];
                        if (attachmentEntries != null)
                        {
                            foreach (var o in attachmentEntries)
                            {
                                // Every entry is added even when keys are missing; without "type"
                                // the field keeps the enum default 0, which is neither BODY nor
                                // ATTACHMENT, so that part is downloaded but not placed in the
                                // mail.
                                Attachment attachment = new Attachment();

                                if (o["token"] != null)
                                {
                                    attachment.Token = o["token"].ToString();
                                }

                                if (o["type"] != null)
                                {
                                    attachment.Type = (AttachmentType)int.Parse(o["type"].ToString());
                                }

                                if (o["filename"] != null)
                                {
                                    attachment.Name = o["filename"].ToString();
                                }

                                if (o["cid"] != null)
                                {
                                    attachment.CID = o["cid"].ToString();
                                }

                                attachments.Add(attachment);
                            }

                        }

                        // The mail is rebuilt first and the original is moved to the deleted-items
                        // folder afterwards, only when CreateVellevioMail succeeded.
                        bool created = CreateVellevioMail(AddinModule.CurrentInstance.OutlookApp, message_token, encryption_key, sender, sender_name, recipients.ToArray(), subject, attachments.ToArray(), recieved);

                        MailItem mailItem = null;
                        try
                        {
                            // Looks up the original item by its entry id; the as cast gives null
                            // for an item that is not a MailItem, and then nothing is moved.
                            mailItem = AddinModule.CurrentInstance.OutlookApp.Session.GetItemFromID(entryID) as MailItem;

                            if (mailItem != null && created)
                            {
                                mailItem.Move(mailItem.GetInspector.Application.Session.GetFolderFromID(AddinModule.CurrentInstance.folderDeletedID));
                            }

                        }
                        catch (Exception)
                        {
                            // This only fails when replying , because the entryid is not valid when you reply in outlook, since a temp item is created for replying
                        }
                        finally
                        {
                            if (mailItem != null)
                            {
                                // Releases the COM wrapper at once rather than leaving the Outlook
                                // item reference to garbage collection.
                                if (System.Runtime.InteropServices.Marshal.IsComObject(mailItem)) System.Runtime.InteropServices.Marshal.ReleaseComObject(mailItem);
                            }
                        }
                    }
                    else
                    {
                        EventLogger.Error("VellevioUser: Error in GetMessage() - ExecuteTaskAsync() : " + result.Content);
                    }

                }
                else
                {
                    EventLogger.Error("VellevioUser: Error in GetMessage - ExecuteTaskAsync() : " + result.Content);

                }
            }
            catch (WebException ex)
            {
                EventLogger.Error("VellevioUser: Error in GetUndeliveredMessages=" + ex.StackTrace);
            }

            return res;
        }

        /// <summary>
        /// image_name is matched literally. The match must end right at the name and its closing
        /// quote; "$1cid:$2" then puts "cid:" in front of the name, for example src="logo.png"
        /// becomes src="cid:logo.png".
        /// </summary>
        private String ReviveCID(String html, String image_name)
        {
            // The dot does not match newlines (Multiline changes only ^ and $), so an img tag and
            // its src attribute must be on one line to be rewritten.
            Regex regex = new Regex("(<img .*src=\")(" + Regex.Escape(image_name) + "\")", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            html = regex.Replace(html, @"$1cid:$2");

            return html;
        }

        /// <summary>
        /// Builds a received-looking mail in the inbox: downloads every part to a temp file, reads
        /// the BODY part as HTML, adds the ATTACHMENT parts, sets recipients, sender and times,
        /// then saves. Returns true only after Save; a failed download or any exception returns
        /// false without reaching Save.
        /// </summary>
        public bool CreateVellevioMail(Microsoft.Office.Interop.Outlook._Application app, string message_token, string encryption_key, string from, string fromName, PRecipient[] recipients, string subject, Attachment[] attachments, DateTime recieved)
        {
            try
            {
                // The session check is started but not awaited, so the downloads below may begin
                // before it finishes.
                KeepSessionAlive().ConfigureAwait(true); // Keep Session Alive.
                String html = "";

                // Every attachment, including the body, is downloaded to its own temp file. The
                // first failed download ends the method with false, before any mail is created; the
                // finally deletes the temp files made so far.
                for (int i = 0; i < attachments.Length; i++)
                {
                    WebClient webClient = new WebClient();
                    webClient.Headers.Add("x-token", this.JwtToken);
                    webClient.Headers.Add("x-omtoken", message_token);
                    webClient.Headers.Add("x-oatoken", attachments[i].Token);
                    webClient.Headers.Add("x-imkey", encryption_key);
                    // GetTempFileName creates an empty file right away, so the path exists even
                    // when the download fails and the finally block has a file to delete.
                    attachments[i].TempPath = Path.GetTempFileName();
                    try
                    {
                        webClient.DownloadFile(AddinModule.CurrentInstance.API_URL + "/v1/outbound/attachment2/", attachments[i].TempPath);
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    // If several BODY parts arrive, the text of the last one downloaded is used.
                    if (attachments[i].Type == AttachmentType.BODY)
                    {
                        html = File.ReadAllText(attachments[i].TempPath);
                    }
                }

                Redemption.RDOSession rdoSession = Redemption.RedemptionLoader.new_RDOSession();
                rdoSession.MAPIOBJECT = app.Session.MAPIOBJECT;
                // The mail item is created directly in the inbox folder through Redemption, so
                // properties such as Sender, Sent and ReceivedTime can be set as if the mail had
                // been received.
                Redemption.RDOMail rdoMail = rdoSession.GetFolderFromID(AddinModule.CurrentInstance.folderInboxID).Items.Add(OlItemType.olMailItem);
                MailProperty.SetUserProperty(rdoMail, MailPropertyType.EncryptedMail, true);

                rdoMail.Subject = subject;


                for (int i = 0; i < attachments.Length; i++)
                {
                    if (attachments[i].Type == AttachmentType.ATTACHMENT)
                    {
                        try
                        {
                            // The part is added by value from its temp file, with i from the
                            // message's part array as its position and Name as its display name.
                            Redemption.RDOAttachment attachment = rdoMail.Attachments.Add(attachments[i].TempPath, Redemption.rdoAttachmentType.olByValue, i, attachments[i].Name);
                            attachment.FileName = attachments[i].Name;
                            attachment.DisplayName = attachments[i].Name;

                            if (!String.IsNullOrEmpty(attachments[i].CID))
                            {
                                // Set ContentID from CID - used for inline attachments.
                                attachment.ContentID = attachments[i].CID;
                            }
                            else
                            {
                                // Without a CID the file name becomes the Content-ID, and
                                // src="name" in the HTML is rewritten to src="cid:name" so the
                                // image refers to this attachment.
                                attachment.ContentID = attachments[i].Name;
                                html = ReviveCID(html, attachments[i].Name);
                            }
                        }
                        catch (Exception e)
                        {
                            // A part that cannot be added is logged and skipped; the mail is still
                            // built without it.
                            EventLogger.Error("VellevioUser: Error in createVellevioMail=" + e.Message);
                        }
                    }
                }

                html += "<p>This email was sent encrypted with <a href=\"https://securemail.example\">Vellevio</a>.</p>";

                rdoMail.HTMLBody = html;

                foreach (var recipient in recipients)
                {
                    // AddEx takes display name, address, address type and recipient type; the type
                    // comes from PRecipient and is olTo unless the reply gave one.
                    rdoMail.Recipients.AddEx(recipient.DisplayName, recipient.Email, "SMTP", recipient.Type);
                }

                rdoMail.Sensitivity = (int)OlSensitivity.olPersonal;
                // A one-off entry id gives an address entry for any SMTP sender, so the sender
                // does not need to be in an address book.
                string id = rdoSession.CreateOneOffEntryID(fromName, "SMTP", from);
                var entry = rdoSession.GetAddressEntryFromID(id);

                rdoMail.Sender = entry;
                rdoMail.SentOnBehalfOf = entry;
                // Sent, SentOn and ReceivedTime are set before Save so the item is stored as a
                // received message with the given receive time, and UnRead keeps it unread.
                rdoMail.Sent = true;
                rdoMail.SentOn = recieved; // set mail sent date to recieved date
                rdoMail.ReceivedTime = recieved;
                rdoMail.UnRead = true;

                // Only after Save does the method return true, which is what lets GetVellevioMail
                // move the original away.
                rdoMail.Save();
                return true;
            }
            catch (Exception e)
            {
                EventLogger.Error("VellevioUser: Exception in createVellevioMail=" + e.Message);
            }
            finally
            {
                // The temp files are deleted on every path, once their content has been added to
                // the item; a failed delete, or one not made yet, is ignored.
                for (int i = 0; i < attachments.Length; i++)
                {
                    try
                    {
                        File.Delete(attachments[i].TempPath);
                    }
                    catch { };
                }
            }
            return false;
        }

        /// <summary>
        /// Writes each non-empty secret, encrypted with the SID string, to the user's registry key
        /// as data1 to data6: email, password, token, JWT, refresh token and delivery options.
        /// Empty values are skipped rather than deleted, so an emptied property keeps its stored
        /// copy until ClearRegistry removes it. CreateSubKey opens the key or creates it when
        /// missing.
        /// </summary>
        public void SaveToRegistry()
        {
            String tmp_id = this.UserSID.ToString();
            RegistryKey rkey = Registry.CurrentUser.CreateSubKey("Software\\KrypteretMail");

            if (!String.IsNullOrEmpty(this.Email))
            {
                rkey.SetValue("data1", Encrypter.Encrypt(this.Email, tmp_id));
            }

            if (!String.IsNullOrEmpty(this.Password))
            {
                rkey.SetValue("data2", Encrypter.Encrypt(this.Password, tmp_id));
            }

            if (!String.IsNullOrEmpty(this.Token))
            {
                rkey.SetValue("data3", Encrypter.Encrypt(this.Token, tmp_id));
            }

            if (!string.IsNullOrEmpty(this.JwtToken))
            {
                rkey.SetValue("data4", Encrypter.Encrypt(this.JwtToken, tmp_id));
            }

            if (!string.IsNullOrEmpty(this.JwtRefreshToken))
            {
                rkey.SetValue("data5", Encrypter.Encrypt(this.JwtRefreshToken, tmp_id));
            }

            if (!string.IsNullOrEmpty(this.DeliveryOptions))
            {
                rkey.SetValue("data6", Encrypter.Encrypt(this.DeliveryOptions, tmp_id));
            }

            // The two flags are written on every save; SetValue stores a bool as its string form
            // "True" or "False", which LoadFromRegistry reads back with Convert.ToBoolean.
            rkey.SetValue("HideEncryptedMail", this.HideEncryptedMail);
            rkey.SetValue("SendAllMailsEncrypted", this.SendAllMailsEncrypted);

            rkey.Close();
        }

        /// <summary>
        /// Removes stored password, tokens and the SendAllMailsEncrypted flag, and the email too
        /// unless keepUsername is true; data6 and HideEncryptedMail stay. DeleteValue with false
        /// ignores values already gone, a missing key does nothing, and the in-memory properties
        /// keep their values.
        /// </summary>
        public void ClearRegistry(bool keepUsername = false)
        {
            RegistryKey rkey = Registry.CurrentUser.OpenSubKey("Software\\KrypteretMail", true);

            if (rkey != null)
            {
                if (keepUsername == false) 
                {
                    rkey.DeleteValue("data1", false);
                }
                rkey.DeleteValue("data2", false);
                rkey.DeleteValue("data3", false);
                rkey.DeleteValue("data4", false);
                rkey.DeleteValue("data5", false);
                rkey.DeleteValue("SendAllMailsEncrypted", false);
                rkey.Close();
            }
        }

        /// <summary>
        /// Reads the values written by SaveToRegistry and decrypts each with the SID string; an
        /// absent or empty value leaves its property as it was. One try block covers all of it, so
        /// the first exception, such as a failed decryption, is logged and the remaining values are
        /// not loaded.
        /// </summary>
        public void LoadFromRegistry()
        {
            try
            {
                string tmp_id = this.UserSID.ToString();

                RegistryKey rkey = Registry.CurrentUser.OpenSubKey("Software\\KrypteretMail");

                if (rkey != null)
                {
                    if (rkey.GetValue("data1") != null)
                    {
                        String tmp_email = (String)rkey.GetValue("data1");
                        if (!String.IsNullOrEmpty(tmp_email))
                        {
                            this.Email = Encrypter.Decrypt(tmp_email, tmp_id);
                        }
                    }

                    if (rkey.GetValue("data2") != null)
                    {
                        String tmp_password = (String)rkey.GetValue("data2");
                        if (!String.IsNullOrEmpty(tmp_password))
                        {
                            this.Password = Encrypter.Decrypt(tmp_password, tmp_id);
                        }
                    }

                    if (rkey.GetValue("data3") != null)
                    {
                        String tmp_token = (String)rkey.GetValue("data3");
                        if (!String.IsNullOrEmpty(tmp_token))
                        {
                            this.Token = Encrypter.Decrypt(tmp_token, tmp_id);
                        }
                    }

                    if (rkey.GetValue("data4") != null)
                    {
                        String tmp_jwttoken = (String)rkey.GetValue("data4");
                        if (!String.IsNullOrEmpty(tmp_jwttoken))
                        {
                            this.JwtToken = Encrypter.Decrypt(tmp_jwttoken, tmp_id);
                        }
                    }

                    if (rkey.GetValue("data5") != null)
                    {
                        String tmp_jwtreftoken = (String)rkey.GetValue("data5");
                        if (!String.IsNullOrEmpty(tmp_jwtreftoken))
                        {
                            this.JwtRefreshToken = Encrypter.Decrypt(tmp_jwtreftoken, tmp_id);
                        }
                    }

                    if (rkey.GetValue("data6") != null)
                    {
                        String tmp_deliveryoptions = (String)rkey.GetValue("data6");
                        if (!String.IsNullOrEmpty(tmp_deliveryoptions))
                        {
                            this.DeliveryOptions = Encrypter.Decrypt(tmp_deliveryoptions, tmp_id);
                            try
                            {
                                // Text that is not a JSON array gives null from the as cast, which
                                // InitDeliveryOptions ignores; a parse error is swallowed here so
                                // the flags below still load.
                                var delivery = JsonConvert.DeserializeObject(DeliveryOptions) as JArray;
                                this.InitDeliveryOptions(delivery);
                            }
                            catch { }
                        }
                    }

                    Object hideMailObject = rkey.GetValue("HideEncryptedMail");
                    if (hideMailObject != null)
                    {
                        // Setting through the property also updates the ribbon hide checkbox.
                        this.HideEncryptedMail = Convert.ToBoolean(hideMailObject);
                    }
                    else
                    {
                        this.HideEncryptedMail = false;
                    }

                    Object sendAllMailsEncryptedObject = rkey.GetValue("SendAllMailsEncrypted");
                    if (sendAllMailsEncryptedObject != null)
                    {
                        // A missing value loads as false, matching the default of the property.
                        this.SendAllMailsEncrypted = Convert.ToBoolean(sendAllMailsEncryptedObject);
                    }
                    else
                    {
                        this.SendAllMailsEncrypted = false;
                    }

                    // Don't save this URL
                    if (rkey.GetValue("URL") != null)
                    {
                        String tmp_url = (String)rkey.GetValue("URL");
                        if (!String.IsNullOrEmpty(tmp_url))
                        {
                            this.URL = tmp_url;
                        }
                    }

                    rkey.Close();
                }
            }
            catch (Exception e) { EventLogger.Error("VellevioUser: Error in LoadFromRegistry. Exp: " + e.Message) ; }
        }

        /// <summary>
        /// True only when both ways to log in are absent: the email/password/token trio is
        /// incomplete and no JWT is stored. Example: email and password set, Token empty, refresh
        /// token present gives false, since one JWT is enough. Both checks are logged on each call.
        /// </summary>
        internal bool IsLoginInformationMissing()
        {
            bool tokenUserFilled = !String.IsNullOrEmpty(this.Email) && !String.IsNullOrEmpty(this.Password) && !String.IsNullOrEmpty(this.Token);
            bool jwtTokenFilled = !string.IsNullOrEmpty(this.JwtToken) || !string.IsNullOrEmpty(this.JwtRefreshToken);

            EventLogger.Information("ot: " + tokenUserFilled.ToString() + ", jt: " + jwtTokenFilled.ToString());

            return !tokenUserFilled && !jwtTokenFilled;
        }

        /// <summary>
        /// Lists the credentials, tokens and both flags in one string, with a line break before
        /// HideEncryptedMail.
        /// </summary>
        public override string ToString()
        {
            return "{Email=" + Email + 
                ", Password=" + Password + 
                ", Token=" + Token + 
                ", JwtToken=" + JwtToken + 
                ", JwtRefreshToken=" + JwtRefreshToken + 
                ",\n HideEncryptedMail=" + HideEncryptedMail + 
                ", SendAllMailsEncrypted=" + SendAllMailsEncrypted + "}";
        }
    }
}
