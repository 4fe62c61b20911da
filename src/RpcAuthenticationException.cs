using System;
using System.Net;

namespace Think.RPC.Client
{
    /// <summary>
    /// Thrown when the remote endpoint rejects a call because the caller is not authenticated
    /// (HTTP 401). Deriving from <see cref="RemoteException"/> keeps existing catch blocks working
    /// while enabling callers to distinguish an auth failure from other remote errors.
    /// </summary>
    [Serializable]
    public class RpcAuthenticationException : RemoteException
    {
        public RpcAuthenticationException()
            : base("The method requires an authenticated caller.")
        {
            // Set after the base constructor, which leaves the 500 default in place.
            StatusCode = HttpStatusCode.Unauthorized;
        }

        /// <summary>
        /// Message-only overload still reports 401, so catch blocks can test StatusCode alone.
        /// </summary>
        public RpcAuthenticationException(String message)
            : base(message)
        {
            StatusCode = HttpStatusCode.Unauthorized;
        }
    }
}
