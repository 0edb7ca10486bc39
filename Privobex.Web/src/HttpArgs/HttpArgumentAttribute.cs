using System;
using System.Web;

namespace Privobex.Web.HttpArgs
{
    /// <summary>
    /// Base class for attributes that specify the format and contents of HTTP parameters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public abstract class HttpArgumentAttribute : Attribute
    {
        /// <summary>
        /// Gets a value indicating whether the parameter is optional.
        /// </summary>
        public bool IsOptional { get; set; }

        /// <summary>
        /// Returns the decoded value of the named argument, converted to the target type.
        /// </summary>
        protected internal abstract object Decode(string argumentName, Type targetType, HttpContext context);
        /// <summary>
        /// Writes the value into the target URL so Decode can read it back.
        /// </summary>
        protected internal abstract void Encode(string argumentName, object value, PageFreeUrlBuilder targetUrl);
    }
}
