namespace Privobex.Web.Controls
{
    /// <summary>
    /// A script element holding the given script, written as is.
    /// </summary>
    public sealed class JavascriptBlock : ISimpleControl
    {
        private readonly string script;

        public JavascriptBlock(string script)
        {
            this.script = script;
        }

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("script");
            writer.WriteAttribute("type", "text/javascript");
            writer.Write(this.script);
            writer.WriteEndTag();
        }
    }
}
