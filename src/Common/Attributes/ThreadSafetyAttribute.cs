using System;
using Kiwi.Client.Common.Attributes.Enums;

namespace Kiwi.Client.Common.Attributes
{
    /// <summary>
    /// Says how far a method may be called from several threads at once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ThreadSafetyAttribute : Attribute
    {
        public SafetyKind Kind { get; }

        public ThreadSafetyAttribute(SafetyKind kind)
        {
            Kind = kind;
        }
    }
}
