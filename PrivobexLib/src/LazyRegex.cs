using System;
using System.Text.RegularExpressions;

namespace Privobex
{
    /// <summary>
    /// A regular expression that is built on first use.
    /// </summary>
    public sealed class LazyRegex
    {
        private readonly Lazy<Regex> regex;

        public LazyRegex(string pattern, RegexOptions options)
        {
            this.regex = new Lazy<Regex>(() => new Regex(pattern, options));
        }

        public Match Match(string input) => this.regex.Value.Match(input);
    }
}
