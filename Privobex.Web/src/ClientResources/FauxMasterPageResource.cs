using System.Collections.Generic;
using System.Reflection;

namespace Privobex.Web.ClientResources
{
    /// <summary>
    /// Used internally as a pseudo-masterpage. DO NOT USE.
    /// </summary>
    public sealed class FauxMasterPageResource : ClientResource
    {
        /// <summary>
        /// Passes null as the list of dependent resources, so this resource declares no
        /// dependencies.
        /// </summary>
        public FauxMasterPageResource(Assembly embeddedIn, string relativePath)
            : base(embeddedIn, relativePath, (IEnumerable<ClientResource>)null)
        {
        }
    }
}
