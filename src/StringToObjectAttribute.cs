/*
 * Points a method or parameter at a converter type, checking it in the constructor so that a
 * rejected type is never stored.
 */
using System;
using Think.Reflection;

namespace Think.RPC.Client
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public class StringToObjectAttribute : Attribute
    {
        public Type Type { get; private set; }
        public StringToObjectAttribute(Type type)
        {
            // Both checks must pass: ImplementsInterface must accept the open IStringConverter<>
            // type, and GetConstructor must find a public parameterless constructor, or
            // ArgumentException is thrown.
            if (!type.ImplementsInterface(typeof(IStringConverter<>)) ||
                type.GetConstructor(Type.EmptyTypes) == null)
                throw new ArgumentException("Type must implement IStringConverter<> and it's constructor must be parameterless.", nameof(type));

            Type = type;
        }
    }
}
