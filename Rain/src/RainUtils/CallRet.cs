using System;
using System.Net;

namespace RainUtils {
    /// <summary>
    /// The result of a call: its HTTP status, with the response body or the exception that ended it.
    /// </summary>
    public class CallRet {
        public HttpStatusCode StatusCode { get; }
        public string Response { get; }
        public Exception Exception { get; }

        public CallRet(HttpStatusCode statusCode, Exception exception) {
            StatusCode = statusCode;
            Exception = exception;
        }

        public CallRet(HttpStatusCode statusCode, string response) {
            StatusCode = statusCode;
            Response = response;
        }
    }
}
