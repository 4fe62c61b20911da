/*
 * Extension that runs a function on a reference unless it is null.
 */
using System;

namespace Think.RPC.Client
{
    internal static class Helpers
    {
        public static R? NullOr<T, R>(this T? obj, Func<T, R> func, R? elseValue = default)
            where T: class
        {
            // A null reference or DBNull.Value returns elseValue, which defaults to default(R),
            // and func is never called.
            if (obj == null || obj == DBNull.Value) return elseValue;
            return func(obj);
        }
    }
}
