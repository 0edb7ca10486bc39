/*
 * Emits a script that calls inedojq_simplefilter once the page is ready. The call is passed the
 * client IDs of the registered elements, keyed by query string parameter name, together with the
 * selector and data of a partial render directive. Add registers each element and requires it to
 * have an ID, so its ClientID can be watched; the directive's target gets the same treatment when
 * it is an Element. Only the script is rendered, and nothing at all when no element was added.
 * Enumerating the class yields the name-to-element pairs, which together with Add allows
 * collection initializer syntax.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Web.UI;
using Privobex.PrivobexLib.Util;
using Privobex.Web.ClientResources;
using Privobex.Web.DP;
using Privobex.Web.Rendering;

namespace Privobex.Web.Controls.Layout
{
    public sealed class SimpleFilter : Element,  IEnumerable<KeyValuePair<string, Element>>
    {
        /// <summary>
        /// Keyed by query string parameter name; each name maps to exactly one element.
        /// </summary>
        private readonly Dictionary<string, Element> items = new Dictionary<string, Element>();
        private readonly PartialRenderDirective directive;

        public SimpleFilter(PartialRenderDirective directive)
            : base("script")
        {
            if (directive == null)
                throw new ArgumentNullException("directive");

            this.directive = directive;

            // Only an Element target is marked as needing an ID; other target types are left as
            // they are.
            if (this.directive.Target is Element)
                ((Element)this.directive.Target).IsIdRequired = true;
        }


        public void Add(string queryStringParamName, Element element)
        {
            // A duplicate name is rejected before anything changes, so on failure the element's
            // IsIdRequired is not touched.
            if (this.items.ContainsKey(queryStringParamName))
                throw new InvalidOperationException("Query string param \"" + queryStringParamName + "\" is already associated with an element.");

            element.IsIdRequired = true;

            this.items.Add(queryStringParamName, element);
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            return new[]
            {
                ValdeTorCR.DP,
                ValdeTorCR.inedojq_simplefilter
            };
        }
        public override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // With no watched elements no script is written; for example, a filter that never had
            // Add called renders empty.
            if (!this.items.Any())
                return;

            // Wrapping the call in jQuery's $(function(){...}) delays it until the DOM is ready.
            writer.Write(@"<script type=""text/javascript"">$(function(){");
            writer.Write("inedojq_simplefilter(");
            // The serialized object has three parts: watch maps each parameter name to its
            // element's ClientID, for example {status: <ClientID of the status element>};
            // immediate is always false; and render carries the directive's selector as url plus
            // its data.
            JavaScript.WriteJson(
                writer,
                new
                {
                    watch = this.items.ToDictionary(k => k.Key, k => k.Value.ClientID),
                    immediate = false,
                    render = new
                    {
                        url = this.directive.GetSelector(),
                        data = this.directive.Data
                    }
                }
            );
            writer.Write(");");
            writer.WriteLine("});</script>");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Render writes only what WriteHtml produces, with the wrapper kept at the page's
            // current indentation.
            using (var htmlWriter = new SlimHtmlTextWriter(writer, writer.Indent))
            {
                this.WriteHtml(htmlWriter);
            }
        }
        #region IEnumerable

        /// <summary>
        /// Both enumerators return the dictionary's own pairs, in the dictionary's enumeration
        /// order.
        /// </summary>
        IEnumerator<KeyValuePair<string, Element>> IEnumerable<KeyValuePair<string, Element>>.GetEnumerator()
        {
            return this.items.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        #endregion
    }
}
