/*
 * Marker attribute with no data, allowed once on a class or method and inherited by subclasses.
 */
using System;

namespace Privobex.Web.PageFree
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class AuthenticationNotRequiredAttribute : Attribute
    {
        public AuthenticationNotRequiredAttribute()
        {
        }
    }
}
