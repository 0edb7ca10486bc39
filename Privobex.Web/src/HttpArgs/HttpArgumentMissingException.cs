using System;
using System.Runtime.Serialization;

namespace Privobex.Web.HttpArgs
{
    /// <summary>
    /// The exception that is thrown when a mapped HTTP argument is missing.
    /// </summary>
    [Serializable]
    public class HttpArgumentMissingException : HttpArgumentException
    {
        protected HttpArgumentMissingException()
        {
        }
        /// <summary>
        /// Builds the message from the argument name, so callers only pass the name.
        /// </summary>
        public HttpArgumentMissingException(string argumentName)
            : base(argumentName, "The parameter \"" + argumentName + "\" is missing.")
        {
        }
        /// <summary>
        /// Needed for the type to round-trip through serialization.
        /// </summary>
        protected HttpArgumentMissingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
