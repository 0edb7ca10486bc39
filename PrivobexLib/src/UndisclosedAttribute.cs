using System;

namespace Privobex
{
    /// <summary>
    /// Marks a type as internal plumbing that is not part of the documented surface.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class UndisclosedAttribute : Attribute
    {
    }
}
