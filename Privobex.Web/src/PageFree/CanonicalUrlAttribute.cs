/*
 * Records one canonical URL for a class, given through the public constructor.
 */
using System;

namespace Privobex.Web.PageFree
{
    /// <summary>
    /// Denotes that a page has a canonical URL</summary>
    ///
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class CanonicalUrlAttribute : Attribute
    {
        private string canonicalUrl;

        public CanonicalUrlAttribute(string canonicalUrl)
        {
            this.canonicalUrl = canonicalUrl;
        }
        /// <summary>
        /// This constructor leaves canonicalUrl null, so a subclass that uses it must override
        /// CanonicalUrl to return a value.
        /// </summary>
        protected CanonicalUrlAttribute()
        {
        }

        public virtual string CanonicalUrl => this.canonicalUrl;
    }
}
