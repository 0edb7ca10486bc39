/*
 * Extension methods on IPrivobexPage for redirects, modal handling and partial-render detection.
 * The redirect helpers pass the URL to the response. The CloseModalWindow overloads create
 * CloseModalOptions if none exist and then set one field, so calls add to earlier settings.
 * WriteInitModal writes an inedojq_initmodal call whose JSON argument comes from the page's help
 * URL and its ModalPageAttribute.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Web;
using Privobex.PrivobexLib.Util;

namespace Privobex.Web.PageFree
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class IPrivobexPageExtensions
    {
        public static void RedirectAndCompleteRequest(this IPrivobexPage page, string url)
        {
            page.Context.Response.RedirectAndCompleteRequest(url);
        }
        public static void RedirectPermanentAndCompleteRequest(this IPrivobexPage page, string url)
        {
            page.Context.Response.RedirectPermanentAndCompleteRequest(url);
        }
        public static bool IsModal(this IPrivobexPage page)
        {
            // The runtime type is checked. ModalPageAttribute has Inherited = false, so a subclass
            // of a modal page is not modal unless it carries the attribute itself.
            return page.GetType().GetCustomAttribute<ModalPageAttribute>() != null;
        }
        public static bool IsPartialRender(this IPrivobexPage page)
        {
            // Any non-empty value of this request header counts as a partial render.
            return !String.IsNullOrEmpty(page.Context.Request.Headers["inedojq-partialrender"]);
        }
        public static void CloseModalWindow(this IPrivobexPage page)
        {
            // This only makes sure options exist, and any settings made by an earlier call are
            // kept.
            if (page.CloseModalOptions == null)
                page.CloseModalOptions = new CloseModalOptions();
        }
        public static void CloseModalWindow(this IPrivobexPage page, bool triggerRefresh)
        {
            if (page.CloseModalOptions == null)
                page.CloseModalOptions = new CloseModalOptions();
            page.CloseModalOptions.TriggerRefresh = triggerRefresh;
        }
        public static void CloseModalWindow(this IPrivobexPage page, string parentUrl)
        {
            if (page.CloseModalOptions == null)
                page.CloseModalOptions = new CloseModalOptions();
            page.CloseModalOptions.RedirectParentUrl = parentUrl;
        }
        public static void CloseModalWindowWithArgs(this IPrivobexPage page, object args)
        {
            if (page.CloseModalOptions == null)
                page.CloseModalOptions = new CloseModalOptions();
            // Passing args always turns off TriggerRefresh, even if an earlier call set it.
            page.CloseModalOptions.TriggerRefresh = false;
            page.CloseModalOptions.CloseModalArgs = args;
        }

        public static void WriteInitModal(this IPrivobexPage page, TextWriter w)
        {
            // attr is null when the page has no ModalPageAttribute. The attr?. accesses below then
            // give null for all four sizes.
            var attr = page.GetType().GetCustomAttribute<ModalPageAttribute>();

            w.Write("inedojq_initmodal(");
            // NullIf takes the empty string or 0 as each field's unset value. For example, Width =
            // 0 with Height = 400 gives width unset and height 400.
            JavaScript.WriteJson(
                w,
                new
                {
                    helpUrl = page.GetHelpUrl().NullIf(string.Empty),
                    minWidth = attr?.MinimumWidth.NullIf(0),
                    minHeight = attr?.MinimumHeight.NullIf(0),
                    width = attr?.Width.NullIf(0),
                    height = attr?.Height.NullIf(0)
                }
            );
            w.Write(");");
        }
    }
}
