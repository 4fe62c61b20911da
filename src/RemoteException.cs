/*
 * Exception for a failed remote call that carries an HTTP status code, which defaults to 500
 * Internal Server Error unless it is set.
 */
using System;
using System.Net;

namespace Think.RPC.Client
{
    [Serializable]
    public class RemoteException : Exception
    {
        public HttpStatusCode StatusCode {
            get { return _statusCode; }
            set { _statusCode = value; }
        }

        HttpStatusCode _statusCode = HttpStatusCode.InternalServerError;

        public RemoteException()
        { }

        public RemoteException(String message)
            : base(message)
        { }

        /// <summary>
        /// The message is the wrapped exception's full ToString text, stack trace included, and
        /// that exception is not kept as InnerException.
        /// </summary>
        public RemoteException(Exception ex)
            : base(ex.ToString())
        { }

        public RemoteException(String message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
