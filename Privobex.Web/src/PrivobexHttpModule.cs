using System;
using System.Collections.Generic;
using System.Web;
using Privobex.Web.Security;

namespace Privobex.Web
{
    /// <summary>
    /// Creates the request's anti-CSRF token after authentication, and at the end of the request
    /// disposes what was registered with DisposeOnPipelineCompletedThatWorksOnLinux.
    /// </summary>
    public sealed class PrivobexHttpModule : IHttpModule
    {
        /// <summary>
        /// Request item that holds the List&lt;IDisposable&gt; to dispose at the end of the request.
        /// </summary>
        public const string DisposableItemsKey = "PrivobexDisposableItems";

        public void Init(HttpApplication context)
        {
            context.PostAuthenticateRequest += (sender, e) => AntiCsrfContext.CreateAndCacheToken(((HttpApplication)sender).Context);
            context.EndRequest += (sender, e) => DisposeItems(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        internal static void DisposeItems(HttpContext context)
        {
            if (context.Items[DisposableItemsKey] is List<IDisposable> list)
            {
                context.Items.Remove(DisposableItemsKey);
                foreach (var item in list)
                    item.Dispose();
            }
        }
    }
}
