using System;
using System.Collections.Generic;
using Think.RPC.Client.Primitives;

namespace Think.RPC.Client
{
    /// <summary>
    /// Hooks the client's request/response lifecycle, so custom features (auth headers, caching, retries, …)
    /// can be injected.
    /// </summary>
    public interface IJsonRPCClientInspector
    {
        /// <summary>
        /// Called before the request is sent. Use it to inspect/mutate the <see cref="ApiCall"/> (HTTP method,
        /// URI, headers…). The returned string is used as the outgoing request payload.
        /// </summary>
        String OnPrepareCall(ApiCall call);

        /// <summary>
        /// Called after the response is received, with the raw response text. Return the value to
        /// hand back to the caller/deserializer (often the response unchanged).
        /// </summary>
        Object OnPreprocessResult(ApiCall call, String res);

        /// <summary>
        /// Returns any additional HTTP headers to send (e.g. an auth token or bearer header).
        /// </summary>
        IEnumerable<KeyValuePair<String, String>> GetRequestHeaders();
    }
}
