/*
 * Declares the page contract on top of IHttpHandler and IClientResourceHost: the HTTP context,
 * modal close options, the help URL, the navigation and notification bars, and the client resource
 * manager.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree
{
    public interface IPrivobexPage : IHttpHandler, IClientResourceHost
    {
        HttpContext Context { get; }
        CloseModalOptions CloseModalOptions { get; set; }
        String GetHelpUrl();
        ISimpleControl GetNavigationBar();
        ISimpleControl GetNotificationBar();
        ClientResourceManager ClientResourceManager { get; }
    }
}
