using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace Privobex.Web.ClientResources
{
    /// <summary>
    /// A file embedded in an assembly, found by its relative path: the manifest resource name ends
    /// with the path, '/' read as '.'. A resource embedded with a ".gz" suffix is gzipped.
    /// </summary>
    public class ClientResource
    {
        private readonly Assembly assembly;

        public ClientResource(Assembly embeddedIn, string relativePath)
        {
            this.assembly = embeddedIn ?? throw new ArgumentNullException(nameof(embeddedIn));
            this.ResourcePath = relativePath ?? throw new ArgumentNullException(nameof(relativePath));
        }

        public string ResourcePath { get; }

        /// <summary>
        /// Returns null when the assembly embeds no such resource.
        /// </summary>
        public IClientResourceInfo GetResourceInfo(ClientResourceManager resourceManager)
        {
            var suffix = "." + this.ResourcePath.Trim('/').Replace('/', '.');
            var names = this.assembly.GetManifestResourceNames();
            var name = names.FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            bool compressed = name == null;
            if (compressed)
                name = names.FirstOrDefault(n => n.EndsWith(suffix + ".gz", StringComparison.OrdinalIgnoreCase));
            if (name == null)
                return null;

            var location = this.assembly.Location;
            var lastModified = string.IsNullOrEmpty(location) ? DateTime.Now : File.GetLastWriteTime(location);
            return new ResourceInfo(name, lastModified, compressed);
        }

        /// <summary>
        /// Copies the resource to the stream; a gzipped resource is copied as is when compressed
        /// output is wanted, else unzipped.
        /// </summary>
        public void WriteResource(Stream output, ClientResourceManager resourceManager, bool compressed)
        {
            var info = (ResourceInfo)this.GetResourceInfo(resourceManager) ?? throw new FileNotFoundException("Resource " + this.ResourcePath + " does not exist.");
            using (var stream = this.assembly.GetManifestResourceStream(info.ManifestName))
            {
                if (info.IsCompressed && !compressed)
                {
                    using (var unzipped = new GZipStream(stream, CompressionMode.Decompress))
                        unzipped.CopyTo(output);
                }
                else
                {
                    stream.CopyTo(output);
                }
            }
        }

        private sealed class ResourceInfo : IClientResourceInfo
        {
            public ResourceInfo(string manifestName, DateTime lastModified, bool isCompressed)
            {
                this.ManifestName = manifestName;
                this.LastModified = lastModified;
                this.IsCompressed = isCompressed;
            }

            public string ManifestName { get; }
            public DateTime LastModified { get; }
            public bool IsCompressed { get; }
        }
    }
}
