/*
 * Adapts an Action<HttpContext> into a non-reusable IHttpHandler that runs the delegate for each
 * request. It also reports whether the delegate needs a license and authentication: flags given to
 * the second constructor win, or else the answer comes from the matching "NotRequired" attributes
 * on the delegate's method or its declaring type.
 */
using System;
using System.Reflection;
using System.Web;
using Privobex.Licensing;
using Privobex.Web.PageFree;

namespace Privobex.Web.Handlers
{
    internal sealed class DelegatingHttpHandler : IHttpHandler, ILicenseable, IAuthenticationRequired, IDelegatingHttpHandler
    {
        /// <summary>
        /// Null means no flag was given, so the properties fall back to reflection.
        /// </summary>
        private bool? licenseRequired;
        private bool? authenticationRequired;

        public DelegatingHttpHandler(Action<HttpContext> processRequestDelegate)
        {
            if (processRequestDelegate == null)
                throw new ArgumentNullException("processRequestDelegate");

            this.Delegate = processRequestDelegate;
        }
        public DelegatingHttpHandler(Action<HttpContext> processRequestDelegate, bool licenseRequired, bool authenticationRequired)
        {
            if (processRequestDelegate == null)
                throw new ArgumentNullException("processRequestDelegate");

            this.Delegate = processRequestDelegate;
            this.licenseRequired = licenseRequired;
            this.authenticationRequired = authenticationRequired;
        }

        public Action<HttpContext> Delegate { get; }

        /// <summary>
        /// Reflection runs on every read. Example: with no flag and LicenseNotRequiredAttribute on
        /// the declaring type only, the method lookup gives null and the type lookup gives the
        /// attribute, so the result is false.
        /// </summary>
        public bool LicenseRequired => this.licenseRequired ?? (this.Delegate.Method.GetCustomAttribute<LicenseNotRequiredAttribute>() ?? this.Delegate.Method.DeclaringType.GetCustomAttribute<LicenseNotRequiredAttribute>()) == null;
        public bool AuthenticationRequired
        {
            get { return this.authenticationRequired ?? (this.Delegate.Method.GetCustomAttribute<AuthenticationNotRequiredAttribute>() ?? this.Delegate.Method.DeclaringType.GetCustomAttribute<AuthenticationNotRequiredAttribute>()) == null; }
        }
        MethodInfo IDelegatingHttpHandler.Method => this.Delegate.Method;

        bool IHttpHandler.IsReusable => false;

        void IHttpHandler.ProcessRequest(HttpContext context) => this.Delegate(context);
    }
}
