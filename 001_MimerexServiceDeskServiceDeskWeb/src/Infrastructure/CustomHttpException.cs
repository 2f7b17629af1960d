/*
 * Extends HttpException with a settable DetailedDescription string and passes each constructor's
 * arguments straight to the matching base constructor. Two extra overloads take an HttpStatusCode
 * enum and cast it to its integer code.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    // http://msdn.microsoft.com/en-us/library/76wzcsy3.aspx
    public class CustomHttpException : HttpException
    {
        /// <summary>
        /// Extra text carried alongside the message; nothing in this class reads or sets it.
        /// </summary>
        public string DetailedDescription { get; set; }

        public CustomHttpException(string message) : base(message) { }

        public CustomHttpException(int httpCode, string message) : base(httpCode, message) { }

        public CustomHttpException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public CustomHttpException(string message, Exception innerException) : base(message, innerException) { }

        public CustomHttpException(string message, int hr) : base(message, hr) { }

        public CustomHttpException(int httpCode, string message, Exception innerException) : base(httpCode, message, innerException) { }

        public CustomHttpException(int httpCode, string message, int hr) : base(httpCode, message, hr) { }

        /// <summary>
        /// The message is empty, so only the code tells such exceptions apart;
        /// HttpStatusCode.NotFound, for example, becomes code 404.
        /// </summary>
        public CustomHttpException(HttpStatusCode code) : base((int)code, "") { }

        public CustomHttpException(HttpStatusCode code, string message) : base((int)code, message) { }
    }
}
