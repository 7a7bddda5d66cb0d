// The rules the jobs rest on: the stored-secret cipher, transport headers, S/MIME flags, attachment counting,
// the stored login and its keep-alive, the delivery-status view and the add-in's log.
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Vellevio.Dalmetia;
using Vellevio.EncryptedMail;
using Xunit;
using static Vellevio.Tests.H;

namespace Vellevio.Tests
{
    public class Rules : IDisposable
    {
        readonly string dir = Temp();

        public void Dispose() { try { Directory.Delete(dir, true); } catch (System.Exception) { } }

        /// <summary>A store without the add-in, for the rules that only need mails.</summary>
        ApplicationClass Store(out string drop)
        {
            drop = Path.Combine(dir, "drop");
            return ApplicationClass.Start(Path.Combine(dir, "profile"), Alice, "alice", drop);
        }

        static void Await(Task t) => Ui.Wait(t.ContinueWith(x => { x.Wait(); return 0; }), 20000, "the add-in's call");

        /// <summary>A JWT the add-in can read, expired an hour ago (unsigned: the add-in only reads its expiry).</summary>
        static string Expired() => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: new[] { new Claim("kind", "access") },
            notBefore: DateTime.UtcNow.AddHours(-2), expires: DateTime.UtcNow.AddHours(-1)));

        [Fact]
        public void Encrypter_RoundTripsWithAFreshIvAndFailsWithAnotherKey()
        {
            // The text mixes non-ASCII characters and runs longer than one cipher block, so the
            // round trip covers both multi-byte characters and more than one block.
            const string key = "S-1-22-1-1000", text = "pässwörd ✓ and a text longer than one block";
            var a = Encrypter.Encrypt(text, key);
            var b = Encrypter.Encrypt(text, key);
            // Encrypting the same text with the same key twice must give different results. Equal
            // outputs would mean no fresh random input is drawn on each call.
            Assert.NotEqual(a, b);
            Assert.Equal(text, Encrypter.Decrypt(a, key));
            Assert.Equal(text, Encrypter.Decrypt(b, key));
            string other = null;
            // With the wrong key, Decrypt may either throw CryptographicException or return other
            // text. Both are accepted; the only demand is that the original text never comes back,
            // and other stays null when it throws.
            try { other = Encrypter.Decrypt(a, "S-1-22-1-1001"); } catch (CryptographicException) { }
            Assert.NotEqual(text, other);
            // An empty key and an empty text are each rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => Encrypter.Encrypt(text, ""));
            Assert.Throws<ArgumentException>(() => Encrypter.Encrypt("", key));
        }

        [Fact]
        public void MailItemHeaders_GivesEveryValueOfAHeaderWithItsFolds()
        {
            var app = Store(out var drop);
            // The first header continues on a line starting with a space, X-Other continues on a
            // line starting with a tab, and the notification header appears a second time in lower
            // case.
            var mail = Receive(app, drop, Alice, "X-Vellevio-Notification: 12/ab\r\n cd/key\r\nX-Other: 1\r\n\tfolded\r\nx-vellevio-notification:second\r\n");
            // Lookup ignores case and returns every occurrence in order. A folded value keeps its
            // CRLF and leading whitespace instead of being unfolded.
            Assert.Equal(new[] { "12/ab\r\n cd/key", "second" }, MailItemHeaders.Headers(mail, "X-Vellevio-Notification"));
            Assert.Equal(new[] { "1\r\n\tfolded" }, MailItemHeaders.Headers(mail, "x-other"));
            Assert.Equal(new[] { "Hello" }, MailItemHeaders.Headers(mail, "Subject"));
            // A header that is absent gives an empty result, not null.
            Assert.Empty(MailItemHeaders.Headers(mail, "X-Missing"));
            // A draft that was never received has no transport headers, so it also gives an empty
            // result.
            Assert.Empty(MailItemHeaders.Headers(NewMail(app, Bob, "Draft"), "X-Vellevio-Notification"));
        }

        [Fact]
        public void MailProperty_ReadsTheEncryptAndSignBitsOfTheSecurityFlags()
        {
            var app = Store(out _);
            var mail = NewMail(app, Bob, "S/MIME");
            // A new mail without the property reads as neither encrypted nor signed.
            Assert.False(MailProperty.IsEncryptedWithACertificate(mail));
            Assert.False(MailProperty.IsSignedWithACertificate(mail));
            // The flags value is a bit set: 1 marks encrypted, 2 marks signed, and 3 sets both.
            // The 0003 suffix of the tag marks a 32-bit integer property.
            foreach (var (flags, encrypted, signed) in new[] { (0, false, false), (1, true, false), (2, false, true), (3, true, true) })
            {
                mail.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003", flags);
                Assert.Equal(encrypted, MailProperty.IsEncryptedWithACertificate(mail));
                Assert.Equal(signed, MailProperty.IsSignedWithACertificate(mail));
            }
        }

        [Fact]
        public void ExtendedAttachment_CountsOnlyAttachmentsWithoutContentIdAndKnowsImageNames()
        {
            var app = Store(out var drop);
            // Each tuple is a file name and a content id; only logo.png carries a content id.
            var mail = Receive(app, drop, Alice, "", ("Photo.JPG", ""), ("logo.png", "logo@01"), ("doc.pdf", ""), ("README", ""));
            // The expected 3 comes from four attachments minus logo.png, the one with a content
            // id. README is counted even though it has no extension.
            Assert.Equal(3, ExtendedAttachment.NumberOfEncryptedMailAttachments(mail.Attachments));
            Assert.Equal(0, ExtendedAttachment.NumberOfEncryptedMailAttachments(NewMail(app, Bob, "None").Attachments));
            var all = mail.Attachments.Cast<Attachment>().ToList();
            Assert.Equal(new[] { false, true, false, false }, all.Select(ExtendedAttachment.IsEmbeddedAttachment));
            // The extension test ignores case, so Photo.JPG counts as an image. doc.pdf and the
            // extensionless README do not.
            Assert.Equal(new[] { true, true, false, false }, all.Select(ExtendedAttachment.HasImageExtension));
        }

        [Fact]
        public void VellevioUser_LoginInformationIsMissingOnlyWithoutTheTripleAndWithoutAJwt()
        {
            // IsLoginInformationMissing is private, so the helper calls it through reflection on a
            // user built from email, password and token, with the two JWTs optionally set.
            bool Missing(string email, string password, string token, string jwt = null, string refresh = null) =>
                (bool)typeof(VellevioUser).GetMethod("IsLoginInformationMissing", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(new VellevioUser(email, password, token) { JwtToken = jwt, JwtRefreshToken = refresh }, null);
            // A null or empty value in any of email, password or token counts as missing. Either
            // JWT alone is enough, even when the other three are null.
            Assert.False(Missing(Alice, "pw", "token"));
            Assert.True(Missing(Alice, "pw", null));
            Assert.True(Missing(Alice, "", "token"));
            Assert.True(Missing(null, "pw", "token"));
            Assert.False(Missing(null, null, null, jwt: "j"));
            Assert.False(Missing(null, null, null, refresh: "r"));
            Assert.True(Missing(null, null, null));
        }

        [Fact]
        public void KeepAlive_RefreshesNearExpiry_LogsInByTokenWhenExpired_AndClearsTheLoginOn401()
        {
            // The short lifetime puts the tokens from sign-in near expiry at once, which is the
            // case the first keep-alive call handles.
            using (var o = new Outlook(jwtLifetime: 5))
            {
                o.SignIn(Alice, "alice-pw");
                // Waiting until data6 is stored lets the sign-in's own calls finish, so they
                // cannot race the keep-alive calls below.
                Ui.Until(() => Reg("data6") != null, "the sign-in's own calls done");
                var user = o.Module.User;
                var read = new JwtSecurityTokenHandler();

                // Near expiry with a live refresh token: renewed by the refresh token (the password isn't used).
                var first = Ui.Run(() => { user.Password = "changed elsewhere"; return user.JwtToken; });
                // The password was changed just before this call, so a renewed token here can only
                // have come through the refresh token.
                Await(Ui.Run(() => user.KeepSessionAlive()));
                Assert.NotEqual(first, user.JwtToken);
                // The renewed access token is persisted under data4.
                Assert.Equal(user.JwtToken, o.Secret("data4"));
                Assert.True(o.SignedIn);

                // Refresh token expired: a login with email, password and the long-lived token.
                Ui.Run(() => { user.Password = "alice-pw"; user.JwtToken = user.JwtRefreshToken = Expired(); });
                Await(Ui.Run(() => user.KeepSessionAlive()));
                // Both tokens were set expired, yet the new access token is valid into the future
                // and the new refresh token is persisted under data5.
                Assert.True(read.ReadJwtToken(user.JwtToken).ValidTo > DateTime.UtcNow);
                Assert.Equal(user.JwtRefreshToken, o.Secret("data5"));
                Assert.True(o.SignedIn);

                // The token login refused (401): the stored login is cleared but the email, and the user is asked to sign in.
                Ui.Run(() => { user.Token = "revoked"; user.JwtToken = user.JwtRefreshToken = Expired(); });
                // This call is started without waiting, because it blocks on a message box and
                // then a login form that the test must answer first.
                var renewing = Ui.Run(() => user.KeepSessionAlive());
                Assert.Equal(Res("InvalidCredentialsPleaseLogin"), Dialogs.MessageBox());
                var form = Dialogs.Wait<UserLoginForm>();
                Assert.Equal(Alice, Dialogs.On(form, () => form.emailTextBox.Text));
                // Stored values data2 to data5 are removed, while data1 still holds the email and
                // the login form is prefilled with it.
                foreach (var n in new[] { "data2", "data3", "data4", "data5" }) Assert.Null(Reg(n));
                Assert.Equal(Alice, o.Secret("data1"));
                // Cancelling the form lets the renewal finish; afterwards the ribbon offers
                // sign-in and the user is not logged in to the backend.
                Dialogs.On(form, () => Click(Field<Button>(form, "cancelButton")));
                Await(renewing);
                Assert.True(Ui.Run(() => o.Module.adxRibbonLoginButton.Visible && !user.LoggedInToBackend));
            }
        }

        [Fact]
        public void SessionExpired488_FromAnApiCall_ClearsTheStoredLoginButTheEmail()
        {
            using (var o = new Outlook(jwtLifetime: 1))
            {
                o.SignIn(Alice, "alice-pw");
                Ui.Until(() => Reg("data6") != null, "the sign-in's own calls done");
                var user = o.Module.User;
                // An expired access token that the keep-alive can't renew (its refresh token unreadable) goes out as it is.
                Ui.Run(() => user.JwtRefreshToken = "unreadable");
                // The extra second past ValidTo makes sure the token is expired by the time the
                // API call goes out.
                Ui.Until(() => new JwtSecurityTokenHandler().ReadJwtToken(user.JwtToken).ValidTo.AddSeconds(1) < DateTime.UtcNow, "the access token expired");
                Await(Ui.Run(() => user.ApiCustomerDeliveryOptions()));
                foreach (var n in new[] { "data2", "data3", "data4", "data5" }) Assert.Null(Reg(n));
                Assert.Equal(Alice, o.Secret("data1"));
                // Until is used because the ribbon may update after the API call's task has
                // completed.
                Ui.Until(() => o.Module.adxRibbonLoginButton.Visible && !o.Module.adxRibbonLogoutButton.Visible, "Sign in shown");
            }
        }

        [Fact]
        public void StatusInfoForm_GroupsRunsPerRecipientAndNamesEventsBySuffix()
        {
            var app = Store(out _);
            var mail = NewMail(app, Bob, "Status");
            mail.Save();
            JObject E(string to, string name, string time, string status, string description = null) =>
                new JObject { ["recipient"] = to, ["event_name"] = name, ["created"] = time, ["description"] = description, ["im_status"] = status };
            // The events cover suffixes such as sent, queued and requeued, a failure with a
            // description, and opened, which has no underscore.
            var statuses = new JArray(
                E("a@x.test", "NOTIFICATION_SENT", "t1", "created", "mail to a"), E("a@x.test", "notification_queued", "t2", "created"),
                E("b@x.test", "sms_gateway_requeued", "t3", "partial"), E("c@x.test", "cert_reueued", "t4", "partial"),
                E("d@x.test", "cert_failed", "t5", "partial", "no certificate"), E("d@x.test", "opened", "t6", "partial"),
                E("a@x.test", "sms_queued", "t7", "sent"));
            // The expected texts come from resources, so the assertions do not depend on the UI
            // language.
            string delivered = Res("StatusDeliveredAs"), queued = Res("StatusQueuedAs"), requeued = Res("StatusRequeuedAs"), failed = Res("StatusFailedAs");
            var form = Ui.Run(() => new StatusInfoForm(null, mail, "token"));
            // Setting the private statuses field gives ShowInfoAsync these records to display.
            typeof(StatusInfoForm).GetField("statuses", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, statuses);
            string[] Rows() => Ui.Run(() => Field<DataGridView>(form, "dataGridView").Rows.Cast<DataGridViewRow>()
                .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToArray());

            Assert.True(Ui.Wait(Ui.Run(() => form.ShowInfoAsync()), 20000, "the simplified view"));
            Assert.Equal(new[]
            {
                "a@x.test|" + delivered + " 'notification' [ mail to a ]\n", "b@x.test|" + requeued + " 'smsgateway'\n",
                "c@x.test|" + requeued + " 'cert'\n", "d@x.test|" + failed + " 'cert' [ no certificate ]\n", "a@x.test|" + queued + " 'sms'\n"
            }, Rows());
            // The mail's status property takes the im_status of t7, the last record.
            Assert.Equal("sent", Prop(mail, "VellevioStatus"));

            // Unchecking the box rebuilds the grid with a time column and one row per event. The
            // opened event gets an empty text.
            Ui.Run(() => Field<CheckBox>(form, "checkBoxSimplified").Checked = false);
            Assert.Equal(new[]
            {
                "t1|a@x.test|" + delivered + " 'notification' [ mail to a ]\n", "t2|a@x.test|" + queued + " 'notification'\n",
                "t3|b@x.test|" + requeued + " 'smsgateway'\n", "t4|c@x.test|" + requeued + " 'cert'\n",
                "t5|d@x.test|" + failed + " 'cert' [ no certificate ]\n", "t6|d@x.test|", "t7|a@x.test|" + queued + " 'sms'\n"
            }, Rows());

            // No statuses at all: the user is told, and the mail is marked NOT-FOUND.
            var none = Ui.Run(() => new StatusInfoForm(null, mail, "token"));
            // Post is used instead of Run so the test can answer the message box that
            // ShowInfoAsync raises.
            var showing = Ui.Post(() => none.ShowInfoAsync());
            Assert.Equal(Res("MissingText"), Dialogs.MessageBox());
            // The outer wait yields the posted task, and the inner wait yields ShowInfoAsync's
            // result, which is false when there are no statuses.
            Assert.False(Ui.Wait(Ui.Wait(showing, 20000, "the missing status"), 20000, "the missing status"));
            Assert.Equal("NOT-FOUND", Prop(mail, "VellevioStatus"));
        }

        [Fact]
        public void AddinLog_KeepsTheNewestHundredEntriesNewestFirst()
        {
            var module = Ui.Run(() => new AddinModule());
            try
            {
                // Splitting on both CR and LF and dropping empty pieces makes either line ending
                // count as one break.
                string[] Lines() => module.ReadLog().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Empty(Lines());
                for (int i = 1; i <= 3; i++) module.Log("entry " + i);
                // Each line carries a prefix ending in " - " before the message; stripping it
                // shows the newest entry first.
                Assert.Equal(new[] { "entry 3", "entry 2", "entry 1" }, Lines().Select(l => l.Substring(l.IndexOf(" - ") + 3)));
                for (int i = 4; i <= 150; i++) module.Log("entry " + i);
                var lines = Lines();
                // After 150 entries only 100 remain: entry 150 sits at index 0 and entry 51 at
                // index 99, so entries 1 to 50 were dropped.
                Assert.Equal(100, lines.Length);
                Assert.EndsWith(" - entry 150", lines[0]);
                Assert.EndsWith(" - entry 51", lines[99]);
            }
            finally { Ui.Run(module.Dispose); }
        }
    }
}
