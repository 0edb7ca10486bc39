/*
 * Lays out a top navigation bar from values that subclasses supply: a logo image linking to the
 * home URL, a user-controls div holding settings and user buttons, and a navigation list with one
 * li per link. Because the constructor reads every abstract member, each override runs before the
 * subclass constructor body and must not rely on fields that body sets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public abstract class TopNavigationBarBase : Div
    {
        protected abstract string LogoUrl { get; }
        protected abstract string HomeUrl { get; }
        protected abstract string AdminUrl { get; }
        protected abstract string LogOutUrl { get; }
        protected abstract IEnumerable<A> GetNavLinks();
        protected abstract bool IsAdminLinkVisible();
        protected abstract bool IsUserLinkVisible();

        protected TopNavigationBarBase()
            : base()
        {
            this.Classes.Add("content");
            this.IsIdRequired = false;

            this.Controls.Add(
                new A(new Img { Class = "logo", Src = this.LogoUrl }) { Href = this.HomeUrl },
                new Div
                (
                    new A() { Href = this.AdminUrl, Visible = this.IsAdminLinkVisible(), Class = "button solid grey icon settings" },
                    new A() { Href = this.LogOutUrl, Visible = this.IsUserLinkVisible(), Class = "button solid grey icon user" }
                )
                {
                    Class = "user-controls",
                },
                new Ul(this.GetNavLinks().Select(a => new Li(a))) { Class = "navigation" }
            );
        }
    }
}
