namespace Privobex.Web.Controls
{
    /// <summary>
    /// Something that writes itself as HTML.
    /// </summary>
    public interface ISimpleControl
    {
        void WriteHtml(SlimHtmlTextWriter writer);
    }
}
