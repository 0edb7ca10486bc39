using System;

namespace Privobex.Web.ClientResources
{
    /// <summary>
    /// What is known of an embedded resource before it is sent.
    /// </summary>
    public interface IClientResourceInfo
    {
        DateTime LastModified { get; }
        /// <summary>
        /// Whether the resource is embedded gzipped.
        /// </summary>
        bool IsCompressed { get; }
    }
}
