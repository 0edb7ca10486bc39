using System;
using System.Runtime.Serialization;

namespace Privobex.Web.HttpArgs
{
    /// <summary>
    /// The exception that is thrown when a mapped HTTP argument is invalid.
    /// </summary>
    [Serializable]
    public class HttpArgumentException : ArgumentException
    {
        protected HttpArgumentException()
        {
        }
        /// <summary>
        /// Argument name goes into ParamName, so handlers can tell which parameter failed.
        /// </summary>
        public HttpArgumentException(string argumentName, string message)
            : base(message, argumentName)
        {
        }
        /// <summary>
        /// Required so the exception survives serialization across boundaries.
        /// </summary>
        protected HttpArgumentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
