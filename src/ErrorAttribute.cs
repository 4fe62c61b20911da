/*
 * Declares an error code, message and description on a class or method; several may be stacked on
 * one target.
 */
using System;

namespace Think.RPC.Client
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class ErrorAttribute : Attribute
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public string Description { get; set; }
    }
}
