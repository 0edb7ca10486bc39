using System.Collections;
using System.Collections.Generic;

namespace Privobex.Web
{
    /// <summary>
    /// Represents a collection of files that are uploaded by the client as part of an HTTP multipart request.
    /// </summary>
    public sealed class HttpPostedFileCollection : IReadOnlyList<HttpPostedFile>
    {
        /// <summary>
        /// Kept in part order; the array is never changed after construction.
        /// </summary>
        private readonly HttpPostedFile[] files;

        internal HttpPostedFileCollection()
            : this(new HttpPostedFile[0])
        {
        }
        internal HttpPostedFileCollection(HttpPostedFile[] files)
        {
            this.files = files;
        }

        /// <summary>
        /// Gets a file by its index in the collection.
        /// </summary>
        /// <param name="index">Index in the collection.</param>
        /// <returns>File at the specified index.</returns>
        public HttpPostedFile this[int index] => this.files[index];
        /// <summary>
        /// Gets a file in the collection by its name.
        /// </summary>
        /// <param name="name">Name of the file.</param>
        /// <returns>File with the specified name.</returns>
        public HttpPostedFile this[string name]
        {
            // Linear search returning the first part whose form-field name matches exactly
            // (case-sensitive); null when none does.
            get
            {
                foreach (var file in this.files)
                {
                    if (file.Name == name)
                        return file;
                }
                // A missing name returns null rather than throwing, unlike the integer indexer.
                return null;
            }
        }
        /// <summary>
        /// Gets the number of files in the collection.
        /// </summary>
        public int Count => this.files.Length;

        /// <summary>
        /// Returns an enumerator used to enumerate the collection.
        /// </summary>
        /// <returns>Collection enumerator.</returns>
        public IEnumerator<HttpPostedFile> GetEnumerator() => ((IEnumerable<HttpPostedFile>)this.files).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
