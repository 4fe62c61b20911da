/*
 * Marks a method or interface; at most one per target, no data.
 */
using System;

namespace Think.RPC.Client
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = false)]
    public class RequiresAuthenticationAttribute : Attribute
    {

    }
}
