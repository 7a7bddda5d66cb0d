/*
 * Turns an Outlook mail into an inbound message on the Vellevio REST API, and files the Outlook
 * item into a sent, queued or failed folder. UploadMailAsync runs the API steps in order.
 * ApiInboundCreate posts the subject, the recipients and a file count, and returns an id and a
 * token. ApiInboundAttachmentCreate uploads each attachment and the HTML body under that id, and
 * ApiInboundSend releases the message with its queue list. The move methods use Redemption or the
 * Outlook object model and record the state in Queued and Sent user properties, while
 * GetRecipientsAsList and the GetSMTP helpers resolve recipients and distribution lists to SMTP
 * addresses. Every API call reads the API URL, the JWT token and the session state from
 * AddinModule.CurrentInstance, and failures are reported by message box and event log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;
using RestSharp;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;
using System.Web;
using System.Windows.Forms;
using Redemption;

namespace Vellevio.Dalmetia
{
    /// <summary>
    /// Extension methods that upload an Outlook mail to the Vellevio API in three steps, create,
    /// attachment upload and send, then file the mail into the sent, queued-outbox or failed
    /// folder.
    /// </summary>
    public static class ExtendedMailItem
    {
        // https://msdn.microsoft.com/en-us/library/office/cc765673.aspx
        // pr-prop https://docs.microsoft.com/en-us/office/client-developer/outlook/mapi/pr-prop-tag
        private const string PR_SMTP_ADDRESS_W = @"http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        /// <summary>
        /// Uploads Mail to Vellevio servers
        /// </summary>
        /// <param name="mailItem"></param>
        /// <param name="mail">Mail data (recipients and attachment count)</param>
        /// <returns>Response Object <see cref="Response"/></returns>
        public async static Task<Response> UploadMailAsync(this Outlook.MailItem mailItem, Mail mail)
        {

            // A failed create skips every upload and the send. The else branch below logs the
            // server message, and this same create response goes back to the caller.
            var response = await ApiInboundCreate<ResponseInboundCreate>(mailItem, mail);

            if (response.Success)
            {
                try
                {
                    // The id ties every later attachment upload and the send call to this inbound
                    // message. The token reaches the caller only on a successful send.
                    int newMailId = response.InboundId;
                    string mailToken = response.InboundToken;
                    // upload body and attachments

                    var tmpPath = System.IO.Path.GetTempPath()+"\\Vellevio\\"+Guid.NewGuid().ToString();
                    // Each upload gets its own GUID-named folder under the temp path, so files
                    // saved for different uploads never share a folder. A new GUID is drawn until
                    // no folder of that name exists.
                    while (Directory.Exists(tmpPath))
                    {
                        tmpPath = System.IO.Path.GetTempPath() + "\\Vellevio\\" + Guid.NewGuid().ToString();
                    }
                    // CreateDirectory also creates the shared Vellevio parent folder when it does
                    // not exist yet.
                    Directory.CreateDirectory(tmpPath);

                    // Declared outside the loop, so the response of the last attempt is still in
                    // scope for the Success check after the do-while.
                    ResponseInboundAttachmentCreate attachmentResponse;
                    int uploadAttempts;

                    // Every Outlook attachment is uploaded as type 2, including the embedded
                    // images that ApiInboundCreate counted separately. The content id from
                    // ExtendedAttachment.getCid is passed on and sent as the x-cid header only
                    // when it is non-empty.
                    if (mailItem.Attachments.Count > 0)
                    {
                        foreach (Outlook.Attachment att in mailItem.Attachments)
                        {
                            // The file keeps the attachment's own name, because
                            // ApiInboundAttachmentCreate derives the MIME type from the path's
                            // extension. Each file is deleted once its upload attempts end.
                            var tmpFile = tmpPath + "\\" + att.FileName;
                            att.SaveAsFile(tmpFile);

                            uploadAttempts = 0;
                            // Allows up to three attempts per file. For example, two failures and
                            // then a success move on to the next attachment, while three failures
                            // end the loop with a response whose Success is false.
                            do
                            {
                                attachmentResponse = await ApiInboundAttachmentCreate<ResponseInboundAttachmentCreate>(newMailId, tmpFile, false, ExtendedAttachment.getCid(att));
                                uploadAttempts++;
                            } while (!attachmentResponse.Success && uploadAttempts < 3);
                            // Deletion errors are swallowed, so a locked temp file does not change
                            // the outcome; only the upload result decides what follows.
                            try
                            {
                                if (System.IO.File.Exists(tmpFile)) System.IO.File.Delete(tmpFile);
                            }
                            catch { ; }
                            // A file that still fails after three attempts ends the whole method.
                            // The remaining attachments, the body and the send step are skipped,
                            // and the failed attachment response is returned as the method's
                            // Response.
                            if (!attachmentResponse.Success) return attachmentResponse;
                        }
                    }

                    // The HTML body is written to body.html with File.WriteAllText's default UTF-8
                    // encoding and uploaded with the body flag, which becomes attachment type 1. A
                    // mail with an empty HTMLBody uploads no body file.
                    if (!String.IsNullOrEmpty(mailItem.HTMLBody))
                    {
                        var tmpFile = tmpPath+"\\body.html";
                        System.IO.File.WriteAllText(tmpFile, mailItem.HTMLBody);

                        ResponseInboundAttachmentCreate attachmentResponseBody;
                        uploadAttempts = 0;
                        do
                        {
                            attachmentResponseBody = await ApiInboundAttachmentCreate<ResponseInboundAttachmentCreate>(newMailId, tmpFile, true);
                            uploadAttempts++;
                        } while (!attachmentResponseBody.Success && uploadAttempts < 3);
                        try
                        {
                            if (System.IO.File.Exists(tmpFile)) System.IO.File.Delete(tmpFile);
                        }
                        catch { ; }
                        // Same rule as for attachments: after three failed body uploads, the send
                        // step is skipped and that failed response is returned.
                        if (!attachmentResponseBody.Success) return attachmentResponseBody;
                    }

                    // The queue string comes from MailProperty.GetVellevioQueues. ApiInboundSend
                    // adds it as the x-message-queues header only when it is non-null, and the
                    // send runs only after every upload succeeded.
                    var queues = MailProperty.GetVellevioQueues(mailItem);

                    //Send to API
                    var responseMime = await ApiInboundSend<Response>(newMailId, queues);
                    if (responseMime.Success)
                    {
                        // The token from the create step is put on the send response, so the
                        // caller gets it together with the success result.
                        responseMime.Token = mailToken;
                    }
                    else
                    {
                        // A failed send is only logged here. The failed response is still returned
                        // after the temp folder cleanup.
                        EventLogger.Error("ExtendedMailItem: Mailtransfer error: Id=" + responseMime.Message_id + ", " + responseMime.Message);
                    }

                    //clean up
                    try
                    {
                        // Directory.Delete without the recursive flag removes only an empty
                        // folder. If files remain, the exception is swallowed and the folder
                        // stays.
                        if (Directory.Exists(tmpPath)) Directory.Delete(tmpPath);
                    }
                    catch { ; }

                    return responseMime;
                }
                catch (Exception e)
                {
                    // Any exception in the upload sequence, for example from SaveAsFile or from
                    // creating the temp folder, is shown once to the user and logged with its
                    // stack trace. It is then turned into a new Response whose fields keep their
                    // default values, so the exception never reaches the caller.
                    try
                    {
                        MessageBox.Show(Vellevio.Properties.Resources.ErrorInboundCreate, "Vellevio");
                    }
                    catch { ; };
                    EventLogger.Error("ExtendedMailItem: Error while creating mail to Vellevio. Ex: " + e.ToString());
                    return new Response();
                }
            }
            else
            {
                EventLogger.Error("ExtendedMailItem: newMailTokenResponse error: Id=" + response.Message_id + ", " + response.Message);
            }
            return response;
        }

        /// <summary>
        /// Files the mail as a sent, read message in the folder whose id is
        /// AddinModule.CurrentInstance.folderSentID, and returns whether that worked. With a
        /// Redemption session, it copies the stored message into a new item there, marks that item
        /// sent and deletes the source. Without a session, it sets the properties on the Outlook
        /// item and moves it. An exception is shown to the user, logged with the sDebug trail, and
        /// yields false.
        /// </summary>
        public static bool MoveMailToSent(this Outlook.MailItem mailItem, AddinModule addin)
        {
            // Breadcrumb trail that grows after each step and is written to the event log in the
            // catch, showing how far the move got before an exception.
            string sDebug = "";
            if (mailItem != null)
            {
                try
                {
                    // The session first tries to share the add-in's MAPI object. If that
                    // assignment throws, AddinModule.RdoSession() is tried, and if that also
                    // throws, the session stays null and the Outlook object model route below
                    // runs.
                    RDOSession session = RedemptionLoader.new_RDOSession();
                    try
                    {
                        session.MAPIOBJECT = addin.MAPIOBJECT;
                        EventLogger.Information("addin mapi");
                    }
                    catch (Exception e)
                    {
                        EventLogger.Information("couldn't set addin mapi, EX: " + e.Message);
                        try
                        {
                            session = addin.RdoSession();
                            EventLogger.Information("addin rdosession");
                        }
                        catch
                        {
                            EventLogger.Information("couldn't set mapi");
                            session = null;
                        }
                    }

                    sDebug += "MoveMailToSent :: session set\n";

                    // A session alone is not enough: when no Sent folder id is known, this branch
                    // is skipped and the mailItem route runs.
                    if (session != null && AddinModule.CurrentInstance.folderSentID != null)
                    {
                        sDebug += "MoveMailToSent :: valid session\n";

                        var destinationFolder = session.GetFolderFromID(AddinModule.CurrentInstance.folderSentID);

                        // A null destination folder ends the method with false and leaves the mail
                        // untouched.
                        if (destinationFolder != null)
                        {
                            sDebug += "MoveMailToSent :: valid folder\n";

                            // A new empty message is created in the destination folder, and the
                            // stored source message is fetched by EntryID. The copy goes into that
                            // new item, so the result lives in the Sent folder and not in the
                            // source's folder.
                            var destinationMail = destinationFolder.Items.Add();
                            var sourceMail = session.GetMessageFromID(mailItem.EntryID);
                            sDebug += "MoveMailToSent :: valid message\n";

                            // The open item is closed with olDiscard before copying. Unsaved
                            // changes in its inspector are dropped, and the copy comes from the
                            // stored version of the message.
                            mailItem.Close(Outlook.OlInspectorClose.olDiscard);
                            sDebug += "MoveMailToSent :: closed message\n";

                            // Do the move
                            sourceMail.CopyTo(destinationMail);
                            sDebug += "MoveMailToSent :: copied to mail obj\n";

                            sourceMail.UnRead = true;
                            sDebug += "MoveMailToSent :: marked as unread\n";

                            // Mark sent
                            destinationMail.Sent = true;
                            sDebug += "MoveMailToSent :: marked as sent\n";

                            // SentOn gets the local time of the move. Sender is set to the
                            // session's current user, so the filed item shows that user as its
                            // sender.
                            destinationMail.SentOn = DateTime.Now;
                            sDebug += "MoveMailToSent :: set senton\n";

                            destinationMail.Sender = session.CurrentUser;
                            sDebug += "MoveMailToSent :: set currentuser\n";

                            // Queued false and Sent true mark the final state.
                            // MoveMailToVellevioOutbox sets these two flags the other way round.
                            MailProperty.SetUserProperty(destinationMail, MailPropertyType.Queued, false);
                            sDebug += "MoveMailToSent :: set queued\n";


                            MailProperty.SetUserProperty(destinationMail, MailPropertyType.Sent, true);
                            sDebug += "MoveMailToSent :: set sent\n";

                            destinationMail.MarkRead(true);
                            sDebug += "MoveMailToSent :: set read\n";

                            // The destination is saved before the source is deleted. If the delete
                            // then fails, the sent copy already exists, the method returns false,
                            // and both messages remain.
                            destinationMail.Save();
                            sDebug += "MoveMailToSent :: saved\n";

                            try
                            {
                                // Delete is called with a Redemption flag argument. A failure is
                                // logged and returns false, and the finally block below still runs
                                // before that return.
                                sourceMail.Delete(2);
                            }
                            catch (Exception e)
                            {
                                EventLogger.Error("ExtendedMailItem: WARNING could not delete temporary rdomail Exception=" + e.Message);
                                return false;
                            }
                            finally
                            {
                                // The three COM objects are released explicitly, so their
                                // references drop at once instead of waiting for the garbage
                                // collector. This happens on both the success return and the
                                // failed-delete return.
                                if (destinationFolder != null && System.Runtime.InteropServices.Marshal.IsComObject(destinationFolder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(destinationFolder);
                                if (sourceMail != null && System.Runtime.InteropServices.Marshal.IsComObject(sourceMail)) System.Runtime.InteropServices.Marshal.ReleaseComObject(sourceMail);
                                if (destinationMail != null && System.Runtime.InteropServices.Marshal.IsComObject(destinationMail)) System.Runtime.InteropServices.Marshal.ReleaseComObject(destinationMail);
                            }

                            // True here means the copy is saved in the Sent folder and the source
                            // message is deleted.
                            return true;
                        }

                        return false;
                    }

                    sDebug += "MoveMailToSent :: mailItem route\n";

                    // Fallback through the Outlook object model. The item is marked read and
                    // flagged not queued and sent, then moved; Sent, SentOn and Sender are not set
                    // on this route.
                    mailItem.UnRead = false;
                    MailProperty.SetUserProperty(mailItem, MailPropertyType.Queued, false);
                    MailProperty.SetUserProperty(mailItem, MailPropertyType.Sent, true);
                    // The Sent folder is looked up by id through the session reached from the
                    // item's inspector.
                    mailItem.Move(mailItem.GetInspector.Application.Session.GetFolderFromID(AddinModule.CurrentInstance.folderSentID));
                    sDebug += "MoveMailToSent :: mailItem moved\n";

                    return true;
                }
                catch (Exception e)
                {
                    // UnRead is reset inside the same try as the message box, so a failure in
                    // either is ignored and only the log entry below remains.
                    try
                    {
                        mailItem.UnRead = false;
                        MessageBox.Show(Vellevio.Properties.Resources.ErrorMovingMailToSent, "Vellevio");
                    }
                    catch { ; };
                    EventLogger.Error("Error while moving mail to sent folder. Debug: "+sDebug+", Ex: " + e.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Queues the mail by moving it into the subfolder named folderNameVellevioOut under the
        /// Outbox, creating that subfolder when it is missing. The stored message gets SentOn, the
        /// current user as sender, Queued true and Sent false, plus the title and queue list as
        /// user properties. The result is a success Response, or a failure Response when there is
        /// no session, the mail is null, or any step throws.
        /// </summary>
        public static Response MoveMailToVellevioOutbox(this Outlook.MailItem mailItem)
        {
            if (mailItem != null)
            {
                try
                {
                    // Unlike MoveMailToSent, only AddinModule's RdoSession() is tried here. A null
                    // session returns a failure Response without touching the mail.
                    Redemption.RDOSession session = AddinModule.CurrentInstance.RdoSession();
                    if (session != null)
                    {
                        Redemption.RDOFolders myFolders = session.GetFolderFromID(AddinModule.CurrentInstance.folderOutboxID).Folders;
                        // Linear scan of the Outbox's child folders by exact name. Add runs only
                        // when no child matches, so repeated calls reuse one folder.
                        bool FolderHasBeenFound = false;
                        foreach (Redemption.RDOFolder folder in myFolders)
                        {
                            if (folder.Name.Equals(AddinModule.CurrentInstance.folderNameVellevioOut))
                            {
                                FolderHasBeenFound = true;
                                break;
                            }
                        }
                        if (!FolderHasBeenFound)
                        {
                            myFolders.Add(AddinModule.CurrentInstance.folderNameVellevioOut);
                        }

                        // The stored message is fetched by EntryID, so the Outlook item must
                        // already have been saved and have an EntryID.
                        Redemption.RDOMail rdoMail = session.GetMessageFromID(mailItem.EntryID);

                        // The folder is looked up by name through a fresh Outbox lookup, which
                        // also finds a folder that Add created just above.
                        Redemption.RDOFolder vellevioOutFolder = session.GetFolderFromID(AddinModule.CurrentInstance.folderOutboxID).Folders[AddinModule.CurrentInstance.folderNameVellevioOut];
                        try
                        {
                            rdoMail.SentOn = DateTime.Now;
                            rdoMail.Sender = session.CurrentUser;
                            MailProperty.SetUserProperty(rdoMail, MailPropertyType.Queued, true);
                            MailProperty.SetUserProperty(rdoMail, MailPropertyType.Sent, false);
                            // Title and queue list are read from the Outlook item and stored as
                            // user properties on the stored message, so they travel with it into
                            // the queue folder.
                            MailProperty.SetUserProperty(rdoMail, MailPropertyType.VellevioTitle, MailProperty.GetVellevioTitle(mailItem));
                            MailProperty.SetUserProperty(rdoMail, MailPropertyType.VellevioQueues, MailProperty.GetVellevioQueues(mailItem));


                            // All property changes are saved before Move, so the message that is
                            // moved carries them.
                            rdoMail.UnRead = true;
                            rdoMail.Save();
                            rdoMail.Move(vellevioOutFolder);
                        }
                        catch (Exception e)
                        {
                            EventLogger.Warning("ExtendedMailItem: Could not move Mail to Queue EX=" + e.Message);
                            throw;
                        }
                        finally
                        {
                            // These releases run whether the move succeeded or threw. A thrown
                            // exception is rethrown after the release.
                            if (rdoMail != null && System.Runtime.InteropServices.Marshal.IsComObject(rdoMail)) System.Runtime.InteropServices.Marshal.ReleaseComObject(rdoMail);
                            if (vellevioOutFolder != null && System.Runtime.InteropServices.Marshal.IsComObject(vellevioOutFolder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(vellevioOutFolder);
                            if (myFolders != null && System.Runtime.InteropServices.Marshal.IsComObject(myFolders)) System.Runtime.InteropServices.Marshal.ReleaseComObject(myFolders);
                        }
                        // An error setting properties or moving goes on to the outer catch, which
                        // tells the user and reports the failure.
                        return new Response(true, 0, "Mail was moved to Outbox");
                    }
                    return new Response(false, 0, "Mail could not be moved to Outbox");
                }
                catch (Exception e)
                {
                    try
                    {
                        MessageBox.Show(Vellevio.Properties.Resources.ErrorMovingMailToVellevioOut, "Vellevio");
                    }
                    catch { ; };
                    EventLogger.Error("Error while moving mail to Vellevio out folder. Ex: " + e.ToString());
                }
            }

            // Reached for a null mail and after the outer catch; both cases report the same
            // failure text.
            EventLogger.Error("Mail could not be moved to Outbox-Encrypted Mail");
            return new Response(false, 0, "Mail could not be moved to Outbox-Encrypted Mail");
        }

        /// <summary>
        /// Moves the mail to the "failed folder"
        /// </summary>
        /// <param name="mailItem"></param>
        /// <returns></returns>
        public static Response MoveMailToVellevioFailed(this Outlook.MailItem mailItem)
        {
            // Unlike the other move methods, this one has no catch around the folder work, so an
            // Outlook exception here goes to the caller. Only a failed Save is caught.
            if (mailItem == null) return new Response(false, 0, "Mail object not valid");

            // Move to failed-folder
            Outlook.MAPIFolder failedOutFolder = mailItem.GetInspector.Application.Session.GetFolderFromID(AddinModule.CurrentInstance.folderOutboxID);


            // The Outbox is found through AddinModule's folderOutboxID and the session reached
            // from the item's inspector. Its children are scanned by exact name against the
            // FolderFailedEncryptedMail resource string, the folder is added when missing, and it
            // is then fetched by name.
            Outlook.Folders folders = failedOutFolder.Folders;
            bool folderHasBeenFound = false;
            foreach (Outlook.MAPIFolder folder in folders)
            {
                if (folder.Name.Equals(Vellevio.Properties.Resources.FolderFailedEncryptedMail))
                {
                    folderHasBeenFound = true;
                    break;
                }
            }

            if (!folderHasBeenFound)
            {
                folders.Add(Vellevio.Properties.Resources.FolderFailedEncryptedMail);
            }


            Outlook.MAPIFolder destFailedFolder = failedOutFolder.Folders[Vellevio.Properties.Resources.FolderFailedEncryptedMail];

            // The failed mail gets Queued true and Sent false, the same flags as a mail waiting in
            // the Vellevio outbox folder.
            MailProperty.SetUserProperty(mailItem, MailPropertyType.Queued, true);
            MailProperty.SetUserProperty(mailItem, MailPropertyType.Sent, false);

            try
            {
                // A failed Save is only logged, and the move below still runs.
                mailItem.Save();
            }
            catch (Exception e)
            {
                EventLogger.Error(e.Message + ", " + e.StackTrace);
            }

            // Move runs even after a failed Save. The success Response is returned whenever Move
            // does not throw.
            mailItem.Move(destFailedFolder);

            return new Response(true, 0, "Mail was moved to Failed Outbox");
        }


        /// <summary>
        /// Creates a new inbound mail at the Vellevio API from the mail header data
        /// </summary>
        /// <param name="mailItem"></param>
        /// <param name="mail"></param>
        public static async Task<TResponse> ApiInboundCreate<TResponse>(this Outlook.MailItem mailItem, Mail mail) where TResponse : new()
        {
            // A null mail yields a default TResponse without any network call or message box.
            if (mailItem == null)
            {
                return new TResponse();
            }
            // Each API method awaits KeepSessionAlive first. The x-token header is read after it,
            // so it carries whatever JwtToken holds once that call returns.
            await AddinModule.CurrentInstance.User.KeepSessionAlive();

            // Detect embedded images in message - in this case we don't want them added as attachments
            // All embedded files are included in the HTMLBody-file
            int embeddedImages = 0;
            // Counts attachments that are both embedded and have an image extension; this count is
            // added to the file total sent to the server.
            if (mailItem.Attachments.Count > 0)
            {
                foreach (Outlook.Attachment att in mailItem.Attachments)
                {
                    if (ExtendedAttachment.IsEmbeddedAttachment(att) && ExtendedAttachment.HasImageExtension(att))
                    {
                        embeddedImages++;
                    }
                }
            }

            // Prepare API Call
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // SecurityProtocol is a process-wide setting, and this class sets it to TLS 1.2 before
            // every request. Each call builds a new RestClient from the add-in's API_URL.
            RestClient client = new RestClient(AddinModule.CurrentInstance.API_URL) { UserAgent = Utilities.UserAgent() };
            var request = new RestRequest("/v1/inbound", Method.POST);
            request.AddHeader("x-token", AddinModule.CurrentInstance.User.JwtToken);
            request.AddHeader("Content-type", "application/json");


            // The attachments field announces the total file count: mail.Attachments plus the
            // embedded images plus one. For example, 2 from mail and 1 embedded image send 4. An
            // empty or null subject is sent as a single space.
            request.AddJsonBody(
                new
                {
                    subject = String.IsNullOrEmpty(mailItem.Subject) ? " " : mailItem.Subject,                //Mail Subject
                    attachments = (mail.Attachments + embeddedImages + 1),     //Number of Attachments
                    recipients = mail.Recipients,
                }
            );

            try
            {
                // The body is parsed with Json.NET whatever the status. An error reply that is
                // valid JSON still becomes a TResponse with the server's fields.
                IRestResponse<TResponse> response = await client.ExecuteAsync<TResponse>(request);
                try
                {
                    TResponse parserTokenResponse = JsonConvert.DeserializeObject<TResponse>(response.Content);
                    if (!response.IsSuccessful)
                    {
                        MessageBox.Show(Vellevio.Properties.Resources.ErrorInboundCreate + " [API 1]", "Vellevio");
                        EventLogger.Error("ExtendedMailItem: Error in ApiInboundCreate - ExecuteTaskAsync(), Response=" + parserTokenResponse.ToString() +", API reply: "+response.Content);
                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == (HttpStatusCode)488) // Unauthorized or session expired
                        {
                            // On 401 or 488, the stored login is cleared and the user is flagged
                            // as logged out of the backend. The parsed response is still returned
                            // after that.
                            AddinModule.CurrentInstance.User.ClearRegistry(true);
                            AddinModule.CurrentInstance.User.LoggedInToBackend = false;
                        }
                    }
                    // Returned on failure too; UploadMailAsync decides by the Success value on
                    // this object, not by the HTTP status.
                    return parserTokenResponse;
                }
                catch (Exception e)
                {
                    // Reached when parsing or the error branch throws, for example on content that
                    // is not valid JSON. The raw reply is logged, and a default TResponse is
                    // returned at the end.
                    try
                    {
                        MessageBox.Show(Vellevio.Properties.Resources.ErrorInboundCreate + " [API 2]", "Vellevio");
                    }
                    catch { ; };
                    EventLogger.Error("ExtendedMailItem: Error in ApiInboundCreate=" + e.StackTrace + ", API reply: " + response.Content);
                }
            }
            catch (Exception e)
            {
                try
                {
                    MessageBox.Show(Vellevio.Properties.Resources.ErrorInboundCreate + " [API 3]", "Vellevio");
                }
                catch { ; };
                EventLogger.Error("ExtendedMailItem: Error in ApiInboundCreate=" + e.StackTrace);
            }

            return new TResponse();
        }

        /// <summary>
        /// Uploads one file from disk as the multipart field "file" for the inbound message
        /// newMailId. The body flag selects x-attachment-type 1 for the HTML body and 2 for an
        /// ordinary attachment. Error handling matches ApiInboundCreate: the reply is parsed either
        /// way, failures show a message box and are logged, and 401 or 488 clear the login.
        /// </summary>
        public static async Task<TResponse> ApiInboundAttachmentCreate<TResponse>(int newMailId, string attachment, bool body, string cid = null) where TResponse : new()
        {
            await AddinModule.CurrentInstance.User.KeepSessionAlive();

            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            RestClient client = new RestClient(AddinModule.CurrentInstance.API_URL) { UserAgent = Utilities.UserAgent() };

            var request = new RestRequest("/v1/inboundattachment", Method.POST);
            request.AddHeader("x-token", AddinModule.CurrentInstance.User.JwtToken);

            request.AddHeader("x-message-id", newMailId.ToString());

            request.AddHeader("x-attachment-type", body ? "1" : "2");

            if (!String.IsNullOrEmpty(cid)) request.AddHeader("x-cid", cid);

            // MimeMapping derives the content type from the file extension alone, so the path
            // passed in must keep the attachment's extension.
            request.AddFile("file", attachment, MimeMapping.GetMimeMapping(attachment));

            try
            {
                IRestResponse<TResponse> response = await client.ExecuteAsync<TResponse>(request);
                TResponse parserTokenResponse = JsonConvert.DeserializeObject<TResponse>(response.Content);
                if (!response.IsSuccessful)
                {
                    MessageBox.Show(Vellevio.Properties.Resources.ErrorInboundCreate + " [API 4]", "Vellevio");
                    EventLogger.Error("ExtendedMailItem: Error in ApiInboundAttachmentCreate - ExecuteTaskAsync(), Response.Data=" + parserTokenResponse.ToString() + ", API reply: " + response.Content);
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == (HttpStatusCode)488)
                    {
                        AddinModule.CurrentInstance.User.ClearRegistry(true);
                        AddinModule.CurrentInstance.User.LoggedInToBackend = false;
                    }
                }
                return parserTokenResponse;
            }
            catch (Exception e)
            {
                try
                {
                    MessageBox.Show(Vellevio.Properties.Resources.ErrorInboundCreate + " [API 5]", "Vellevio");
                }
                catch { ; };
                EventLogger.Error("ExtendedMailItem: Error in ApiInboundAttachmentCreate=" + e.StackTrace);
            }
            return new TResponse();
        }

        /// <summary>
        /// Asks the API, with a GET request, to send the uploaded message newMailId. The queue list
        /// is passed as x-message-queues when given. A failed or throwing call shows a message box
        /// and is logged, and a 401 or 488 reply also clears the login.
        /// </summary>
        public static async Task<TResponse> ApiInboundSend<TResponse>(int newMailId, string queues = null) where TResponse : new()
        {
            await AddinModule.CurrentInstance.User.KeepSessionAlive();

            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            RestClient client = new RestClient(AddinModule.CurrentInstance.API_URL);
            var request = new RestRequest("/v1/inbound/send", Method.GET);

            request.AddHeader("x-token", AddinModule.CurrentInstance.User.JwtToken);
            request.AddHeader("x-message-id", newMailId.ToString());
            if (queues != null) request.AddHeader("x-message-queues", queues);

            try // Write mail send request to API
            {
                IRestResponse<TResponse> response = await client.ExecuteAsync<TResponse>(request);
                TResponse parserTokenResponse = JsonConvert.DeserializeObject<TResponse>(response.Content);
                // Unlike the other two calls, a failed send returns a default response instead of
                // the parsed body.
                if (!response.IsSuccessful)
                {
                    try
                    {
                        MessageBox.Show(Vellevio.Properties.Resources.ErrorInboundCreate + " [API 6]", "Vellevio");
                    }
                    catch { ; };
                    EventLogger.Error("ExtendedMailItem: Error in SendCompleted - ExecuteTaskAsync(), Response=" + parserTokenResponse.ToString() + ", API reply: " + response.Content);
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == (HttpStatusCode)488)
                    {
                        AddinModule.CurrentInstance.User.ClearRegistry(true);
                        AddinModule.CurrentInstance.User.LoggedInToBackend = false;
                    }
                }
                else
                {
                    return parserTokenResponse;
                }
            }
            catch (Exception e)
            {
                try
                {
                    MessageBox.Show(Vellevio.Properties.Resources.ErrorInboundCreate + " [API 7]", "Vellevio");
                }
                catch { ; };
                EventLogger.Error("ExtendedMailItem: Error in ApiInboundSend=" + e.StackTrace);
            }
            return new TResponse();
        }

        /// <summary>
        /// Resolves each recipient of the mail to a VellevioMailRecipient with SMTP address, name
        /// and To/CC/BCC type. Single entries go through GetSMTPForSingleEntry. Distribution lists
        /// are expanded one level and contribute Exchange users and contacts, while nested lists
        /// and unknown types only produce a message box and are left out.
        /// </summary>
        public static List<VellevioMailRecipient> GetRecipientsAsList(this Outlook.MailItem mailItem)
        {
            List<VellevioMailRecipient> recipientsList = new List<VellevioMailRecipient>();

            Outlook.Recipients allRecipients;

            try
            {
                // Obj to hold all recipients in the To, CC, and BCC fields
                allRecipients = mailItem.Recipients;

                foreach (Outlook.Recipient recip in allRecipients)
                {
                    try
                    {
                        switch (recip.AddressEntry.AddressEntryUserType)
                        {
                            case Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry:
                            case Outlook.OlAddressEntryUserType.olExchangeAgentAddressEntry:
                            case Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry:
                            case Outlook.OlAddressEntryUserType.olOutlookContactAddressEntry:
                            case Outlook.OlAddressEntryUserType.olLdapAddressEntry:
                            case Outlook.OlAddressEntryUserType.olSmtpAddressEntry:
                                // recip.Type, the To, CC or BCC slot, is copied onto the result,
                                // because GetSMTPForSingleEntry builds it without a type.
                                VellevioMailRecipient recipientById = GetSMTPForSingleEntry(recip);
                                if (recipientById != null)
                                {
                                    recipientById.Type = recip.Type;
                                    recipientsList.Add(recipientById);
                                }
                                else
                                {
                                    try
                                    {
                                        MessageBox.Show(Vellevio.Properties.Resources.ErrorRecipientTypeUnknown + " [2]: " + recip.Address + ", Type: " + recip.AddressEntry.AddressEntryUserType, "Vellevio");
                                    }
                                    catch
                                    {
                                        //Error retreiving recipient. skip falsy recipient
                                    }
                                }
                                break;
                            case Outlook.OlAddressEntryUserType.olExchangeDistributionListAddressEntry:
                            case Outlook.OlAddressEntryUserType.olOutlookDistributionListAddressEntry:
                                // Only direct members are walked. For example, a list holding user
                                // A, contact B and nested list C yields A and B, while C only
                                // shows the distribution-list message.
                                foreach (Outlook.AddressEntry member in recip.AddressEntry.Members)
                                {
                                    try
                                    {
                                        if (member.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry ||
                                            member.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)
                                        {
                                            Outlook.ExchangeUser currentExchangeUser = member.GetExchangeUser();
                                            // Exchange members take the primary SMTP address and
                                            // name from their ExchangeUser, and they inherit the
                                            // list's own To, CC or BCC type.
                                            recipientsList.Add(new VellevioMailRecipient(currentExchangeUser.PrimarySmtpAddress, currentExchangeUser.Name, recip.Type));
                                        }
                                        else if (member.AddressEntryUserType == Outlook.OlAddressEntryUserType.olOutlookContactAddressEntry)
                                        {
                                            // Contact members are resolved by
                                            // ExtendedAddressEntry.GetEncryptedMailRecipient and
                                            // also take the list's type.
                                            VellevioMailRecipient encryptedMailRecipient = ExtendedAddressEntry.GetEncryptedMailRecipient(member);
                                            encryptedMailRecipient.Type = recip.Type;
                                            recipientsList.Add(encryptedMailRecipient);
                                        }
                                        else if (member.AddressEntryUserType == Outlook.OlAddressEntryUserType.olOutlookDistributionListAddressEntry)
                                        {
                                            try
                                            {
                                                MessageBox.Show(Vellevio.Properties.Resources.ErrorDistributionList + " [1]: " + member.Name + " - " + member.Address, "Vellevio");
                                            }
                                            catch { ; };
                                        }
                                        else if (member.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeDistributionListAddressEntry)
                                        {
                                            Outlook.ExchangeDistributionList distList = member.GetExchangeDistributionList();
                                            try
                                            {
                                                MessageBox.Show(Vellevio.Properties.Resources.ErrorDistributionList + " [2]: " + distList.Name + " - " + distList.PrimarySmtpAddress, "Vellevio");
                                            }
                                            catch { ; };
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // A member whose lookup throws is reported and skipped; the
                                        // rest of the list is still expanded.
                                        try
                                        {
                                            MessageBox.Show(Vellevio.Properties.Resources.ErrorDistributionList + " [3]: " + recip.Address, "Vellevio");
                                        }
                                        catch { ; };
                                    }
                                }
                                break;
                            case Outlook.OlAddressEntryUserType.olOtherAddressEntry:
                            default:
                                try
                                {
                                    MessageBox.Show(Vellevio.Properties.Resources.ErrorRecipientTypeUnknown + " [1]: " + recip.Address + ", Type: " + recip.AddressEntry.AddressEntryUserType, "Vellevio");
                                }
                                catch { ; };
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // A recipient whose lookup throws is reported and skipped like one of an
                        // unknown type; the other recipients are still added.
                        try
                        {
                            MessageBox.Show(Vellevio.Properties.Resources.ErrorRecipientTypeUnknown + " [3]: " + recip.Address, "Vellevio");
                        }
                        catch { ; };
                    }
                }
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException)
            {
                // HACK: catching arbitrary exceptions to prevent weird issues with Outlook.
            }
            catch (ObjectDisposedException)
            {
                // HACK: catching arbitrary exceptions to prevent weird issues with Outlook.
            }
            catch (Exception)
            {
                // HACK: catching arbitrary exceptions to prevent weird issues with Outlook.
            }

            // An exception outside a single recipient ends the loop and returns the recipients
            // collected so far, possibly an empty list.
            return recipientsList;
        }

        /// <summary>
        /// Chooses the SMTP source by entry type. Exchange users give the ExchangeUser's primary
        /// SMTP address, and Exchange agents, remote users and contacts read PR_SMTP_ADDRESS_W
        /// through PropertyAccessor. LDAP and SMTP entries use Address unchanged, and every other
        /// type returns null. The name comes from the recipient in the three non-null cases, and no
        /// Type is set.
        /// </summary>
        public static VellevioMailRecipient GetSMTPForSingleEntry(Outlook.Recipient recipient)
        {
            switch (recipient.AddressEntry.AddressEntryUserType)
            {
                case Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry:
                    return new VellevioMailRecipient(recipient.AddressEntry.GetExchangeUser().PrimarySmtpAddress, recipient.Name);
                case Outlook.OlAddressEntryUserType.olExchangeAgentAddressEntry:
                case Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry:
                case Outlook.OlAddressEntryUserType.olOutlookContactAddressEntry:
                    return new VellevioMailRecipient((string)recipient.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS_W), recipient.Name);
                case Outlook.OlAddressEntryUserType.olLdapAddressEntry:
                case Outlook.OlAddressEntryUserType.olSmtpAddressEntry:
                    return new VellevioMailRecipient(recipient.Address, recipient.Name);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns a List of VellevioMailrecipient out of a distribution list
        /// </summary>
        /// <param name="member"></param>
        /// <returns></returns>

        public static List<VellevioMailRecipient> GetSMTPForMember(Outlook.AddressEntry member)
        {
            // Resolves one address entry to a flat list, recursing depth-first into Outlook and
            // Exchange distribution lists. For example, a list holding user A and a nested list
            // with contact B returns [A, B]. Entries of other types add nothing, and no recipient
            // Type is set on any result.
            List<VellevioMailRecipient> addedMembers = new List<VellevioMailRecipient>();
            if (member.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry ||
                member.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)
            {
                Outlook.ExchangeUser currentExchangeUser = member.GetExchangeUser();
                addedMembers.Add(new VellevioMailRecipient(currentExchangeUser.PrimarySmtpAddress, currentExchangeUser.Name));
            }
            else if (member.AddressEntryUserType == Outlook.OlAddressEntryUserType.olOutlookContactAddressEntry)
            {
                addedMembers.Add(ExtendedAddressEntry.GetEncryptedMailRecipient(member));
            }
            else if (member.AddressEntryUserType == Outlook.OlAddressEntryUserType.olOutlookDistributionListAddressEntry)
            {
                // Both list kinds follow the same recursive path over Members, and the results are
                // appended in member order.
                foreach (Outlook.AddressEntry innerMember in member.Members)
                {
                    foreach (VellevioMailRecipient x in GetSMTPForMember(innerMember))
                    {
                        addedMembers.Add(x);
                    }
                }
            }
            else if (member.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeDistributionListAddressEntry)
            {
                foreach (Outlook.AddressEntry innerMember in member.Members)
                {
                    foreach (VellevioMailRecipient x in GetSMTPForMember(innerMember))
                    {
                        addedMembers.Add(x);
                    }
                }
            }
            return addedMembers;
        }
    }
}
