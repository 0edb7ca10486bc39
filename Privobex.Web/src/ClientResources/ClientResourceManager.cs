using System;

namespace Privobex.Web.ClientResources
{
    /// <summary>
    /// Holds what resources are served with: the base URL of the resource handler, and the
    /// request's mapping of virtual paths to disk paths.
    /// </summary>
    public sealed class ClientResourceManager
    {
        public ClientResourceManager(string baseResourceUrl, Func<string, string> mapPath)
        {
            this.BaseResourceUrl = baseResourceUrl;
            this.MapPath = mapPath;
        }

        public string BaseResourceUrl { get; }
        public Func<string, string> MapPath { get; }
    }
}
