/*
 * Defines the result objects for service calls. The base Response carries success and error flags,
 * a numeric message id, a free-form message and data, a token, and the HTTP status. Subclasses add
 * the fields of specific replies: a login challenge, OTP and refresh tokens, inbound and
 * attachment ids, and outbound, delivery and status payloads typed as object. These are plain
 * property bags and hold no request logic.
 */
namespace Vellevio
{
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using RestSharp;
    using System.Net;
    using System.Security.Cryptography;

    using System.Security.AccessControl;
    using System.Windows.Forms;

    public class Response
    {
        private bool success;
        private bool error;
        private int message_id;
        private object message;
        private object data;
        private string token;
        private HttpStatusCode statusCode;

        public bool Success { get => success; set => success = value; }
        public bool Error { get => error; set => error = value; }
        public int Message_id { get => message_id; set => message_id = value; }
        public object Message { get => message; set => message = value; }
        public object Data { get => data; set => data = value; }
        public string Token { get => token; set => token = value; }
        public HttpStatusCode StatusCode { get => statusCode; set => statusCode = value; }

        /// <summary>
        /// Error, Message and Data keep their defaults of false and null, and StatusCode keeps its
        /// default of 0.
        /// </summary>
        public Response()
        {
            this.Success = false;
            this.Message_id = 0;
            this.Token = string.Empty;
        }

        /// <summary>
        /// Dereferences the argument directly, so passing null throws NullReferenceException.
        /// </summary>
        public Response(Response response)
        {
            this.Success = response.Success;
            this.Message_id = response.Message_id;
            this.Message = response.Message;
            this.Data = response.Data;
            this.StatusCode = response.StatusCode;
            this.Token = response.Token;
        }

        public Response(bool success, int message_id, string message)
        {
            this.Success = success;
            this.Message_id = message_id;
            this.Message = message;
            this.Data = null;
            this.Token = string.Empty;
        }

        public Response(bool success, int message_id, string message, object data)
        {
            this.Success = success;
            this.Message_id = message_id;
            this.Message = message;
            this.Data = data;
            this.Token = string.Empty;
        }

        /// <summary>
        /// With Success false, id 0 and Message and Data null, this gives "{ Success:False,
        /// Message_id:0, Message:}". String data is appended as " Data:abc", while any other data
        /// prints only " Data: YES".
        /// </summary>
        public override string ToString()
        {
            if (this.Data == null)
                return "{ Success:" + this.success + ", Message_id:" + this.message_id + ", Message:" + this.message + "}";
            else if (this.Data is string)
                return "{ Success:" + this.success + ", Message_id:" + this.message_id + ", Message:" + this.message + " Data:" + this.Data + "}";
            else
                return "{ Success:" + this.success + ", Message_id:" + this.message_id + ", Message:" + this.message + " Data: YES}";
        }
    }

    public class ResponseLogin : Response
    {
        private string challenge;

        public string Challenge { get => challenge; set => challenge = value; }

        public ResponseLogin() : base()
        {
        }
    }

    public class ResponseOtpValidate : Response
    {
        private string token;
        private string refreshToken;

        /// <summary>
        /// These Token and RefreshToken properties hide the base Token. A value set through a
        /// ResponseOtpValidate reference is not seen through a Response reference, which still
        /// reads the base Token, empty by default.
        /// </summary>
        public string Token { get => token; set => token = value; }
        public string RefreshToken { get => refreshToken; set => refreshToken = value; }

        public ResponseOtpValidate() : base()
        {
        }
    }

    public class ResponseRefresh : Response
    {
        private string token;
        private string refreshToken;

        /// <summary>
        /// As in ResponseOtpValidate, this Token hides the base property, so the two values are
        /// stored separately.
        /// </summary>
        public string Token { get => token; set => token = value; }
        public string RefreshToken { get => refreshToken; set => refreshToken = value; }

        public ResponseRefresh() : base()
        {
        }
    }

    public class ResponseInboundCreate : Response
    {
        private int inboundId;
        private string inboundToken;

        /// <summary>
        /// InboundId stays 0 and InboundToken stays null until they are assigned.
        /// </summary>
        public int InboundId { get => inboundId; set => inboundId = value; }
        public string InboundToken { get => inboundToken; set => inboundToken = value; }

        public ResponseInboundCreate() : base()
        {
        }
    }

    public class ResponseInboundAttachmentCreate : Response
    {
        private int attachmentId;

        public int AttachmentId { get => attachmentId; set => attachmentId = value; }

        public ResponseInboundAttachmentCreate() : base()
        {
        }
    }

    public class ResponseOutbound : Response
    {
        /// <summary>
        /// Typed as object, so it holds whatever value is assigned to it. Callers must cast it or
        /// inspect it to use it.
        /// </summary>
        private object outbound;

        /// <summary>
        /// Gets or sets the outbound.
        /// </summary>
        /// <value>
        /// The outbound.
        /// </value>
        public object Outbound { get => outbound; set => outbound = value; }

        public ResponseOutbound() : base()
        {
        }
    }

    public class ResponseDelivery : Response
    {
        private object delivery;

        /// <summary>
        /// Gets or sets the delivery.
        /// </summary>
        /// <value>
        /// The delivery.
        /// </value>
        public object Delivery { get => delivery; set => delivery = value; }

        public ResponseDelivery() : base()
        {
        }
    }

    public class ResponseStatus : Response
    {
        private object status;

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public object Status { get => status; set => status = value; }

        public ResponseStatus() : base()
        {
        }
    }
}
