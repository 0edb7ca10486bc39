using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.Web.Controls.ButtonLinks
{
    /// <summary>
    /// A button link that causes a postback to the server and raises events.
    /// </summary>
    public class PostBackButtonLink : ButtonLink, IPostBackEventHandler, ISimpleAsyncPostControl
    {
        private bool clicked;

        public bool CausesValidation { get; set; } = true;

        public PostBackButtonLink()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public PostBackButtonLink(string text, EventHandler click)
        {
            if (click == null)
                throw new ArgumentNullException(nameof(click));

            this.InnerText = text;
            this.Click += click;
        }
        /// <summary>
        /// A null click is caught only after the lambda is built, and the lambda is never called in
        /// that case.
        /// </summary>
        public PostBackButtonLink(string text, Action click)
            : this(text, (s, e) => click())
        {
            if (click == null)
                throw new ArgumentNullException(nameof(click));
        }

        /// <summary>
        /// Hidden controls take no part in the simple post, so they raise no click.
        /// </summary>
        bool ISimplePostControl.IsParticipatingInPost => this.Visible;

        /// <summary>
        /// Occurs when the button link is clicked.
        /// </summary>
        public event EventHandler Click;
        /// <summary>
        /// Occurs when the button link is clicked.
        /// </summary>
        public event EventHandler<CommandEventArgs> Command;

        /// <summary>
        /// Gets or sets the name of the command argument associated with this button.
        /// </summary>
        public string CommandName { get; set; }
        /// <summary>
        /// Gets or sets additional information about the command to perform that is passed to the associated Command event.
        /// </summary>
        public string CommandArgument { get; set; }
        public string PostBackUrl { get; set; }
        /// <summary>
        /// Gets or sets the group of controls for which this link cause validation when it posts back to the server.
        /// </summary>
        public string ValidationGroup { get; set; }

        public Func<Task> ClickAsync { get; set; }

        /// <summary>
        /// Validates the event, then validates the page when CausesValidation is set, then raises
        /// Click and Command in that order. The event runs even when validation fails, so handlers
        /// should check Page.IsValid.
        /// </summary>
        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            this.Page.ClientScript.ValidateEvent(this.UniqueID, eventArgument);
            if (this.CausesValidation)
                this.Page.Validate(this.ValidationGroup);
            this.OnClick(EventArgs.Empty);
            this.OnCommand(new CommandEventArgs(this.CommandName, this.CommandArgument));
        }

        /// <summary>
        /// Raises the Click event.
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data.</param>
        protected virtual void OnClick(EventArgs e)
        {
            this.Click?.Invoke(this, e);
        }
        /// <summary>
        /// Raises the Command event.
        /// </summary>
        /// <param name="e">A CommandEventArgs that contains the event data.</param>
        protected virtual void OnCommand(CommandEventArgs e)
        {
            this.Command?.Invoke(this, e);
        }

        string ISimplePostControl.Key { get; set; }
        void ISimplePostControl.SetValue(string value)
        {
            // Only the exact value "click" counts as clicked. Any other value clears the flag.
            this.clicked = value == "click";
        }
        void ISimplePostControl.ProcessValidPost()
        {
            if (this.clicked)
                this.OnClick(EventArgs.Empty);
        }
        /// <summary>
        /// ClickAsync replaces Click when set, so the two are never both raised here.
        /// </summary>
        Task ISimpleAsyncPostControl.ProcessValidPostAsync()
        {
            if (this.clicked)
            {
                if (this.ClickAsync != null)
                {
                    return this.ClickAsync();
                }
                else
                {
                    this.OnClick(EventArgs.Empty);
                }
            }

            return PrivobexLib.NullTask;
        }

        /// <summary>
        /// The slim path posts through AhValidation with a key/value payload instead of a WebForms
        /// postback href.
        /// </summary>
        public override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var value = PrivobexLib.Util.JavaScript.ToJson(new { key = ((ISimplePostControl)this).Key, value = "click" });
            this.Attributes["onclick"] = $"AhValidation.Submit(this,{value});";
            base.WriteHtml(writer);
        }
        /// <summary>
        /// Must be inside a server form. Registering event validation here is what lets the
        /// ValidateEvent call in RaisePostBackEvent succeed.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            this.Page.VerifyRenderingInServerForm(this);
            var options = new PostBackOptions(this)
            {
                Argument = this.CommandArgument,
                PerformValidation = this.CausesValidation,
                RequiresJavaScriptProtocol = true,
                ValidationGroup = this.ValidationGroup
            };
            
            this.Page.ClientScript.RegisterForEventValidation(options);
            this.Attributes["href"] = this.Page.ClientScript.GetPostBackEventReference(options);
            base.Render(writer);
        }
    }
}
