/*
 * Fills a text template holding $[Name] placeholders with values taken from object properties.
 * Loading reads the whole text once and splits it into an ordered array of literal and placeholder
 * fragments, which Render then walks. For each placeholder, Render asks every non-null replacement
 * object for a public property of that name. Property reads go through compiled delegates cached
 * per type in a static lookup shared by all instances. The property's type decides how its value
 * is written: as a simple control, a writer callback, a WebForms control or encoded text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    public sealed class FauxMasterPage
    {
        private readonly PageFragment[] pageFragments;

        private FauxMasterPage(PageFragment[] pageFragments)
        {
            this.pageFragments = pageFragments;
        }

        public static FauxMasterPage Load(TextReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            return new FauxMasterPage(LoadPage(reader));
        }
        public static FauxMasterPage Load(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            return new FauxMasterPage(LoadPage(new StreamReader(stream)));
        }
        public static FauxMasterPage Load(string fileName)
        {
            // An empty name also throws ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException(nameof(fileName));

            using (var reader = File.OpenText(fileName))
            {
                return new FauxMasterPage(LoadPage(reader));
            }
        }
        public static FauxMasterPage LoadResource(Assembly assembly, string resourceName)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));
            if (string.IsNullOrEmpty(resourceName))
                throw new ArgumentNullException(nameof(resourceName));

            // Manifest names carry a namespace prefix, so a case-insensitive suffix match after a
            // dot is used: "Master.html" finds "App.Views.Master.html". If several names match,
            // the first one listed wins.
            var fullResourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase));
            if (fullResourceName == null)
                throw new ArgumentException("Resource " + resourceName + " not found.");

            // Load reads the stream to its end before returning, so the fragments are complete
            // before the stream is disposed.
            using (var stream = assembly.GetManifestResourceStream(fullResourceName))
            {
                return Load(stream);
            }
        }

        public void Render(SlimHtmlTextWriter writer, object replacements)
        {
            // Wraps a single replacement object, such as an anonymous type, into the array form.
            this.Render(writer, new[] { replacements });
        }
        public void Render(SlimHtmlTextWriter writer, params object[] replacements)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            if (replacements == null)
                throw new ArgumentNullException(nameof(replacements));

            // Fragments are written in template order, and a placeholder that no replacement can
            // supply writes nothing.
            foreach (var fragment in this.pageFragments)
            {
                fragment.WriteHtml(writer, replacements);
            }
        }

        /// <summary>
        /// For example, "&lt;p&gt;$[Title]&lt;/p&gt;" gives a literal "&lt;p&gt;", a placeholder
        /// Title and a literal "&lt;/p&gt;". Text between matches becomes a literal only when it is
        /// non-empty, so adjacent placeholders add no empty fragments.
        /// </summary>
        private static PageFragment[] LoadPage(TextReader reader)
        {
            var list = new List<PageFragment>();
            var lastIndex = 0;
            var textData = reader.ReadToEnd();

            foreach (Match match in ReplaceRegex.Matches(textData))
            {
                if (lastIndex < match.Index)
                {
                    list.Add(new LiteralPageFragment(textData.Substring(lastIndex, match.Index - lastIndex)));
                }

                list.Add(new DynamicPageFragment(match.Groups[1].Value));
                lastIndex = match.Index + match.Length;
            }

            if (lastIndex < textData.Length)
            {
                list.Add(new LiteralPageFragment(textData.Substring(lastIndex)));
            }

            return list.ToArray();
        }
        /// <summary>
        /// Compiles a delegate equivalent to (obj, w) =&gt;
        /// renderMethod(((DeclaringType)obj).Property, w). The type checks run in order, so a type
        /// that is both a Control and an ISimpleControl, such as StyleBlock, is written through
        /// WriteHtml.
        /// </summary>
        private static Action<object, SlimHtmlTextWriter> GetPropertyWriter(PropertyInfo property)
        {
            var objectType = property.DeclaringType;
            var type = property.PropertyType;

            MethodInfo renderMethod;
            if (typeof(ISimpleControl).IsAssignableFrom(type))
                renderMethod = typeof(FauxMasterPage).GetMethod(nameof(RenderSimpleControl), BindingFlags.Static | BindingFlags.NonPublic);
            else if (type == typeof(Action<SlimHtmlTextWriter>))
                renderMethod = typeof(FauxMasterPage).GetMethod(nameof(RenderDirectWriter), BindingFlags.Static | BindingFlags.NonPublic);
            else if (type == typeof(Control) || type.IsSubclassOf(typeof(Control)))
                renderMethod = typeof(FauxMasterPage).GetMethod(nameof(RenderControl), BindingFlags.Static | BindingFlags.NonPublic);
            else
                renderMethod = typeof(FauxMasterPage).GetMethod(nameof(RenderEncoded), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(type);

            var objectParameter = System.Linq.Expressions.Expression.Parameter(typeof(object));
            var writerParameter = System.Linq.Expressions.Expression.Parameter(typeof(SlimHtmlTextWriter));
            return System.Linq.Expressions.Expression.Lambda<Action<object, SlimHtmlTextWriter>>(
                System.Linq.Expressions.Expression.Call(
                    renderMethod,
                    System.Linq.Expressions.Expression.Property(
                        System.Linq.Expressions.Expression.Convert(objectParameter, objectType),
                        property
                    ),
                    writerParameter
                ),
                objectParameter,
                writerParameter
            ).Compile();
        }
        /// <summary>
        /// A null control writes nothing, and the same holds for null callbacks and null WebForms
        /// controls below.
        /// </summary>
        private static void RenderSimpleControl(ISimpleControl control, SlimHtmlTextWriter writer)
        {
            if (control != null)
                control.WriteHtml(writer);
        }
        private static void RenderDirectWriter(Action<SlimHtmlTextWriter> method, SlimHtmlTextWriter writer)
        {
            if (method != null)
                method(writer);
        }
        /// <summary>
        /// WebForms controls render through an HtmlTextWriter wrapped around the slim writer.
        /// </summary>
        private static void RenderControl(Control control, SlimHtmlTextWriter writer)
        {
            if (control != null)
                control.RenderControl(new HtmlTextWriter(writer));
        }
        /// <summary>
        /// Generic so that the compiled call can pass a property of any type, value types included,
        /// without an explicit conversion; the value's ToString is written as encoded text.
        /// </summary>
        private static void RenderEncoded<T>(T value,SlimHtmlTextWriter writer)
        {
            writer.WriteEncodedText(value?.ToString());
        }
        /// <summary>
        /// Copy-on-write cache of property writers keyed by type. Readers use the current
        /// dictionary without locking, while each addition builds a new dictionary under the lock
        /// and swaps it in, so a dictionary already handed to a reader is never changed.
        /// </summary>
        private static Dictionary<Type, Dictionary<string, Action<object, SlimHtmlTextWriter>>> lookup = new Dictionary<Type, Dictionary<string, Action<object, SlimHtmlTextWriter>>>();
        private static readonly object lookupStateLock = new object();
        private static Dictionary<string, Action<object, SlimHtmlTextWriter>> GetPropertyAccessors(Type objectType)
        {
            // Two threads that miss the same type may both build accessors; the later swap stores
            // an equivalent entry.
            var dictionary = lookup.GetValueOrDefault(objectType);
            if (dictionary == null)
            {
                // create and add to lookup
                var properties = objectType.GetProperties();
                dictionary = new Dictionary<string, Action<object, SlimHtmlTextWriter>>(properties.Length);
                foreach (var prop in properties)
                {
                    // Keys are property names compared case-sensitively, so $[title] does not
                    // match a Title property.
                    dictionary[prop.Name] = GetPropertyWriter(prop);
                }

                lock (lookupStateLock)
                {
                    lookup = new Dictionary<Type, Dictionary<string, Action<object, SlimHtmlTextWriter>>>(lookup)
                    {
                        [objectType] = dictionary
                    };
                }
            }

            return dictionary;
        }

        /// <summary>
        /// A placeholder is $[ followed by one or more characters other than ] or whitespace, then
        /// ], so "$[a b]" stays literal. ExplicitCapture keeps only the named group 1, which holds
        /// the name.
        /// </summary>
        private static readonly Regex ReplaceRegex = new Regex(@"\$\[(?<1>[^\]\s]+)\]", RegexOptions.Compiled | RegexOptions.ExplicitCapture);

        private abstract class PageFragment
        {
            protected PageFragment()
            {
            }

            public abstract void WriteHtml(SlimHtmlTextWriter writer, object[] replacements);
        }
        private sealed class LiteralPageFragment : PageFragment
        {
            private readonly string text;

            public LiteralPageFragment(string text)
            {
                this.text = text;
            }

            public override void WriteHtml(SlimHtmlTextWriter writer, object[] replacements)
            {
                writer.Write(this.text);
            }
        }
        private sealed class DynamicPageFragment : PageFragment
        {
            private readonly string name;

            public DynamicPageFragment(string name)
            {
                this.name = name;
            }

            /// <summary>
            /// Every non-null replacement that has the property writes it, in array order, so a
            /// name found on two objects is written twice.
            /// </summary>
            public override void WriteHtml(SlimHtmlTextWriter writer, object[] replacements)
            {
                foreach (var replacement in replacements)
                {
                    if (replacement == null)
                        continue;

                    var lookup = GetPropertyAccessors(replacement.GetType());
                    lookup.GetValueOrDefault(this.name)?.Invoke(replacement, writer);
                }
            }
        }
    }
}
