/*
 * Marks a method; at most one per method, and it carries no data.
 */
using System;

namespace Think.RPC.Client
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class UnsecuredRequestAttribute : Attribute { }
}
