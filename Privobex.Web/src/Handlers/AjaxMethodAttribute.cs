using System;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// Only marks methods; once per method, and overrides must re-apply it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class AjaxMethodAttribute : Attribute
    {
        public AjaxMethodAttribute()
        {
        }

        /// <summary>
        /// Whether a request must carry the anti-CSRF token of its user.
        /// </summary>
        public bool ValidateAntiCsrfToken { get; set; }
    }
}
