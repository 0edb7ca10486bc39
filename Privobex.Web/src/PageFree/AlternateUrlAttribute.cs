/*
 * Declares an attribute that can appear several times on one class, each recording an extra URL
 * with a redirect type and a query-string flag.
 */
using System;

namespace Privobex.Web.PageFree
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class AlternateUrlAttribute : Attribute
    {
        private string alternateUrl;

        public AlternateUrlAttribute(string alternateUrl)
            : this()
        {
            this.alternateUrl = alternateUrl;
        }
        /// <summary>
        /// The public constructor chains here, so CopyQueryString defaults to true on every
        /// instance.
        /// </summary>
        protected AlternateUrlAttribute()
        {
            this.CopyQueryString = true;
        }

        public virtual string AlternateUrl => this.alternateUrl;

        public RedirectType RedirectType { get; set; }

        public bool CopyQueryString { get; set; }
    }
}
