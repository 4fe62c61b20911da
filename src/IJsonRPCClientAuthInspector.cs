using System;
using System.Collections.Generic;

namespace Think.RPC.Client
{
    /// <summary>
    /// Receives the HTTP response headers of each call so the caller-side authentication
    /// state can be updated for the next request.
    /// The current authorization header value is supplied so the inspector can read/mutate it.
    /// </summary>
    public interface IJsonRPCClientAuthInspector
    {
        /// <summary>
        /// Called after a response is received. <paramref name="responseHeaders"/> carries the
        /// server's response headers. The returned value becomes the caller's current authenticator
        /// for the next call; return <paramref name="currentAuthHeaderValue"/> unchanged to keep the existing one.
        /// </summary>
        String OnAuthHeaderReceived(IDictionary<String, String> responseHeaders, String currentAuthHeaderValue);
    }
}
