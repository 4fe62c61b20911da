using System;
using System.Net;

namespace Think.RPC.Client
{
    /// <summary>
    /// Thrown when the remote endpoint rejects a call because the authenticated caller lacks
    /// the required permission(s) (HTTP 403).
    /// </summary>
    [Serializable]
    public class RpcAuthorizationException : RemoteException
    {
        /// <summary>
        /// Settable only inside the class; fixed once construction ends.
        /// </summary>
        public String[] MissingPermissions { get; private set; }

        public RpcAuthorizationException()
            : base("The caller does not hold the required permission(s).")
        {
            StatusCode = HttpStatusCode.Forbidden;
            MissingPermissions = new String[0];
        }

        public RpcAuthorizationException(String message, String[] missingPermissions = null)
            : base(message)
        {
            StatusCode = HttpStatusCode.Forbidden;
            // Null becomes an empty array, so MissingPermissions is never null and callers can
            // enumerate without checks.
            MissingPermissions = missingPermissions ?? new String[0];
        }
    }
}
