using System;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// Indicates that exceptions should be written as text, not as JSON or XML.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class WriteExceptionsAsTextAttribute : Attribute
    {
    }
}
