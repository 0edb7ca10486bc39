/*
 * Declares the settable properties of a control that posts an action: what happens on close, which
 * handler directive runs, and a confirmation message.
 */
namespace Privobex.Web.Controls
{
    internal interface IActionPoster
    {
        bool RefreshOnClose { get; set; }
        string RedirectToOnClose { get; set; }
        PartialRenderDirective UpdateOnClose { get; set; }
        ActionHandlerDirective ActionHandler { get; set; }
        string ConfirmationMessage { get; set; }
    }
}
