/*
 * Names a permission string on a method or interface; it is repeatable, so one target may list
 * several permissions.
 */
using System;

namespace Think.RPC.Client
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = true)]
    public class RequiresPermissionAttribute : Attribute
    {
        /// <summary>
        /// Only the constructor sets this, so it stays fixed once the attribute is built.
        /// </summary>
        public string Permission { get; private set; }
        public RequiresPermissionAttribute(string permission)
        {
            Permission = permission;
        }
    }
}
