using System;

namespace Think.RPC.Client
{
    /// <summary>
    /// Passes generated connector source code out for possible modification.
    /// </summary>
    public interface IJsonRPCClientCodeInspector
    {
        /// <summary>
        /// Receives the generated connector source for <paramref name="type"/>.
        /// Return the source text to use (possibly modified).
        /// </summary>
        String OnCodeInspection(Type type, String code);
    }
}
