/*
 * Adapts a Func<HttpContext, Task> into an ASP.NET task-based async handler that also reports
 * whether license and authentication checks apply. Flags passed to the three-argument constructor
 * take precedence. Without them, the getters look for the NotRequired attributes on the delegate's
 * method, then on its declaring type. Requests are served by returning the delegate's task
 * unchanged.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Privobex.Licensing;
using Privobex.Web.PageFree;

namespace Privobex.Web.Handlers
{
    internal sealed class DelegatingAsyncHttpHandler:HttpTaskAsyncHandler, ILicenseable, IAuthenticationRequired, IDelegatingHttpHandler
    {
        /// <summary>
        /// Null means the constructor gave no value, so the getter falls back to the attribute
        /// lookup.
        /// </summary>
        private bool? licenseRequired;
        private bool? authenticationRequired;

        public DelegatingAsyncHttpHandler(Func<HttpContext, Task> processRequestDelegate)
        {
            if(processRequestDelegate == null)
                throw new ArgumentNullException("processRequestDelegate");

            this.Delegate = processRequestDelegate;
        }
        public DelegatingAsyncHttpHandler(Func<HttpContext, Task> processRequestDelegate, bool licenseRequired, bool authenticationRequired)
        {
            if (processRequestDelegate == null)
                throw new ArgumentNullException("processRequestDelegate");

            this.Delegate = processRequestDelegate;
            this.licenseRequired = licenseRequired;
            this.authenticationRequired = authenticationRequired;
        }

        public Func<HttpContext, Task> Delegate { get; private set; }

        public bool LicenseRequired
        {
            get
            {
                if (this.licenseRequired != null)
                    return this.licenseRequired.Value;

                // The method attribute is checked first and the type attribute only if it is
                // absent. For example, with no attribute on the method but one on its type, the
                // result is false.
                return (this.Delegate.Method.GetCustomAttribute<LicenseNotRequiredAttribute>() ?? this.Delegate.Method.DeclaringType.GetCustomAttribute<LicenseNotRequiredAttribute>()) == null;
            }
        }

        public bool AuthenticationRequired
        {
            get
            {
                if (this.authenticationRequired != null)
                    return this.authenticationRequired.Value;

                return (this.Delegate.Method.GetCustomAttribute<AuthenticationNotRequiredAttribute>() ?? this.Delegate.Method.DeclaringType.GetCustomAttribute<AuthenticationNotRequiredAttribute>()) == null;
            }
        }
        MethodInfo IDelegatingHttpHandler.Method
        {
            get { return this.Delegate.Method; }
        }

        public override Task ProcessRequestAsync(HttpContext context)
        {
            return this.Delegate(context);
        }
    }
}
