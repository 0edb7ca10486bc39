using System;
using System.Reflection;

namespace Privobex.Web.HttpArgs
{
    /// <summary>
    /// Represents an HTTP argument found on a page.
    /// </summary>
    public sealed class HttpArgumentInfo
    {
        /// <summary>
        /// Pairs a page property with the attribute that describes how its value is read and
        /// written.
        /// </summary>
        internal HttpArgumentInfo(PropertyInfo property, HttpArgumentAttribute attribute)
        {
            this.Property = property;
            this.Attribute = attribute;
        }

        /// <summary>
        /// Gets the name of the parameter.
        /// </summary>
        public string Name => this.Property.Name;
        /// <summary>
        /// Gets the type of the parameter's value.
        /// </summary>
        public Type ArgumentType => this.Property.PropertyType;
        /// <summary>
        /// Gets the reflection infomation about the parameter.
        /// </summary>
        public PropertyInfo Property { get; }
        /// <summary>
        /// Gets the attribute that describes the HTTP parameter's contents.
        /// </summary>
        public HttpArgumentAttribute Attribute { get; }

        public override string ToString()
        {
            // Formats as type name then property name, for example "Int32 Id".
            return this.ArgumentType.Name + " " + this.Name;
        }
    }
}
