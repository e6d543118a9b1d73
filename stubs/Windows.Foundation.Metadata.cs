// Stand-in for Windows.Foundation.Metadata (metadata attributes and ApiInformation), for running the SDK off Windows.
using System;

namespace Windows.Foundation.Metadata
{
    public enum MarshalingType { None = 1, Agile = 2, Standard = 3, InvalidMarshaling = 0 }

    public enum ThreadingModel { STA = 1, MTA = 2, Both = 3, InvalidThreading = 0 }

    public enum DeprecationType { Deprecate = 0, Remove = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MarshalingBehaviorAttribute : Attribute
    {
        public MarshalingBehaviorAttribute(MarshalingType behavior) { Behavior = behavior; }
        public MarshalingType Behavior { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ThreadingAttribute : Attribute
    {
        public ThreadingAttribute(ThreadingModel model) { Model = model; }
        public ThreadingModel Model { get; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class VersionAttribute : Attribute
    {
        public VersionAttribute(uint version) { Version = version; }
        public uint Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(uint version) { Version = version; }
        public ActivatableAttribute(Type type, uint version) { Type = type; Version = version; }
        public Type Type { get; }
        public uint Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class StaticAttribute : Attribute
    {
        public StaticAttribute(Type type, uint version) { Type = type; Version = version; }
        public Type Type { get; }
        public uint Version { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OverloadAttribute : Attribute
    {
        public OverloadAttribute(string method) { Method = method; }
        public string Method { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DefaultOverloadAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class DeprecatedAttribute : Attribute
    {
        public DeprecatedAttribute(string message, DeprecationType type, uint version) { Message = message; Type = type; Version = version; }
        public string Message { get; }
        public DeprecationType Type { get; }
        public uint Version { get; }
    }

    /// <summary>
    /// IsTypePresent answers false for every name, even types this stub defines, while the Windows
    /// class answers true for any type present in the system's metadata.
    /// </summary>
    public static class ApiInformation
    {
        // No Windows type is present on this machine.
        public static bool IsTypePresent(string typeName) => false;
    }
}
