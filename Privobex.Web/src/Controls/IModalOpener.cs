/*
 * Declares the settable size, resizability and close behaviour of a control that opens a modal;
 * the three close members match those in IActionPoster.
 */
namespace Privobex.Web.Controls
{
    internal interface IModalOpener
    {
        int ModalWidth { get; set; }
        int ModalHeight { get; set; }
        bool Resizable { get; set; }
        bool RefreshOnClose { get; set; }
        string RedirectToOnClose { get; set; }
        PartialRenderDirective UpdateOnClose { get; set; }
    }
}
