using System;

namespace Privobex.Licensing
{
    /// <summary>
    /// Marks a class or method as usable without a license.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class LicenseNotRequiredAttribute : Attribute
    {
    }
}
