/*
 * Attaches example data, a description and a generator type to a method; a method may carry
 * several.
 */
using System;

namespace Think.RPC.Client
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ExampleAttribute : Attribute
    {
        public Type? Generator { get; set; }
        public string? Description { get; set; }
        public string? Data { get; set; }
    }
}
