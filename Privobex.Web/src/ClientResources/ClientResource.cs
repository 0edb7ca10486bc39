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
            if (this.FindManifestName(out bool compressed) == null)
                return null;

            var location = this.assembly.Location;
            return new ResourceInfo(string.IsNullOrEmpty(location) ? DateTime.Now : File.GetLastWriteTime(location), compressed);
        }

        /// <summary>
        /// Copies the resource to the stream; a gzipped resource is copied as is when compressed
        /// output is wanted, else unzipped.
        /// </summary>
        public void WriteResource(Stream output, ClientResourceManager resourceManager, bool compressed)
        {
            var name = this.FindManifestName(out bool isCompressed) ?? throw new FileNotFoundException("Resource " + this.ResourcePath + " does not exist.");
            using (var stream = this.assembly.GetManifestResourceStream(name))
            {
                if (isCompressed && !compressed)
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

        /// <summary>
        /// Returns the name of the plain resource, else of its gzipped copy, else null.
        /// </summary>
        private string FindManifestName(out bool compressed)
        {
            var suffix = "." + this.ResourcePath.Trim('/').Replace('/', '.');
            var names = this.assembly.GetManifestResourceNames();
            var name = names.FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            compressed = name == null;
            return name ?? names.FirstOrDefault(n => n.EndsWith(suffix + ".gz", StringComparison.OrdinalIgnoreCase));
        }

        private sealed class ResourceInfo : IClientResourceInfo
        {
            public ResourceInfo(DateTime lastModified, bool isCompressed)
            {
                this.LastModified = lastModified;
                this.IsCompressed = isCompressed;
            }

            public DateTime LastModified { get; }
            public bool IsCompressed { get; }
        }
    }
}
