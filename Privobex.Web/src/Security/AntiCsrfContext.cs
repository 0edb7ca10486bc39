/*
 * Issues and checks anti-CSRF tokens that bind the authenticated user name to the time of issue.
 * CreateAndCacheToken puts a fresh token in context.Items. The two Create…Control methods emit it,
 * protected with MachineKey and Base64-encoded, as a jQuery ajax prefilter header and as a hidden
 * form field. Validate then compares the token submitted in the form or header with the one in
 * Items, so it needs CreateAndCacheToken to have run earlier in the same request. Token creation,
 * validation and both controls do nothing while EnableAntiCsrfTokenValidation is false.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using Privobex.Web.Controls;
using static Privobex.PrivobexLib;

namespace Privobex.Web.Security
{
    public static class AntiCsrfContext
    {
        /// <summary>
        /// Serves as the Items key, the form field name and the request header name.
        /// </summary>
        public static string TokenName = "AHAntiCsrfToken";
        public static bool EnableAntiCsrfTokenValidation { get; set; }

        internal static void CreateAndCacheToken(HttpContext context)
        {
            // Anonymous requests, where the identity name is null, get no token.
            if (!EnableAntiCsrfTokenValidation || context.User?.Identity?.Name == null)
                return;

            var token = new AntiCsrfToken(context.User.Identity.Name, DateTimeOffset.Now);

            context.Items[TokenName] = token;
        }

        internal static string EncryptToken(AntiCsrfToken token)
        {
            // The purpose string must match the one in DecryptToken, or Unprotect fails.
            return Convert.ToBase64String(
                MachineKey.Protect(
                    UTF8Encoding.GetBytes(token.ToString()),
                    "anti-csrf"
                )
            );
        }
        internal static AntiCsrfToken DecryptToken(string encryptedToken)
        {
            // Null means no token was submitted; Validate turns the null result into a
            // SecurityException.
            if (encryptedToken == null)
                return null;

            // Altered data, or data protected under a different machine key, makes Unprotect throw
            // CryptographicException, which Validate reports as a SecurityException.
            byte[] tokenPlainText = MachineKey.Unprotect(
                Convert.FromBase64String(encryptedToken),
                "anti-csrf"
            );

            return AntiCsrfToken.FromString(UTF8Encoding.GetString(tokenPlainText));
        }

        internal static void Validate(HttpContext context)
        {
            if (!EnableAntiCsrfTokenValidation)
                return;

            var serverToken = context.Items[TokenName] as AntiCsrfToken;
            if (serverToken == null)
                throw new SecurityException("Anti-CSRF validation failed because the expected token was not found.");

            // The form field is tried first, then the header that the ajax prefilter sets.
            var clientToken = context.Request.Form[TokenName].CoalesceString(context.Request.Headers[TokenName]);

            try
            {
                var decryptedClientToken = AntiCsrfContext.DecryptToken(clientToken);
                if (decryptedClientToken == null)
                    throw new SecurityException("Anti-CSRF validation failed because a token was not submitted.");

                // Only the user names are compared; the client token's time is checked on its own
                // below.
                if (serverToken.User != decryptedClientToken.User)
                    throw new SecurityException("Anti-CSRF validation failed because of user mismatch.");

                // Tokens older than one day are rejected: one issued at 09:00 fails once the clock
                // passes 09:00 the following day.
                if (decryptedClientToken.Date < DateTimeOffset.Now.Subtract(TimeSpan.FromDays(1)))
                    throw new SecurityException("Anti-CSRF validation failed because of date/time mismatch.");
            }
            catch (CryptographicException ex)
            {
                // Only CryptographicException is translated; the SecurityExceptions thrown above
                // pass through unchanged.
                throw new SecurityException($"Anti-CSRF validation failed during token decryption. If the {PrivobexLib.ApplicationName} web application is hosted on a web farm, ensure that the .NET local machine key is configured correctly.", ex);
            }
        }

        internal static ISimpleControl CreateAjaxPreFilterControl(HttpContext context)
        {
            if (!EnableAntiCsrfTokenValidation)
                return null;

            var token = context.Items[TokenName] as AntiCsrfToken;
            if (token == null)
                return null;

            // The header is added only for ajax calls that set no beforeSend of their own, and the
            // token is protected at the time the page is rendered.
            return new JavascriptBlock($@"(function () {{
    $.ajaxPrefilter(function (options) {{
        if (!options.beforeSend) {{
            options.beforeSend = function (xhr) {{
                xhr.setRequestHeader('{TokenName}', '{EncryptToken(token)}');
            }}
        }}
    }});
}})();");
        }
        internal static Element CreateFormInputControl(HttpContext context)
        {
            if (!EnableAntiCsrfTokenValidation)
                return null;

            var token = context.Items[TokenName] as AntiCsrfToken;
            if (token == null)
                return null;

            // Carries the same protected token, so ordinary form posts pass Validate through
            // Request.Form.
            return new Element("input")
            {
                Attributes =
                {
                    ["type"] = "hidden",
                    ["name"] = TokenName,
                    ["value"] = EncryptToken(token)
                }
            };
        }
    }

    /// <summary>
    /// User name and time pair, serialized as the user, then ":::", then the time in round-trip "o"
    /// format.
    /// </summary>
    internal sealed class AntiCsrfToken
    {
        private static readonly string[] Separator = { ":::" };

        public AntiCsrfToken(string user, DateTimeOffset date)
        {
            this.User = user;
            this.Date = date;
        }

        public static AntiCsrfToken FromString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;

            // Splits into at most two parts at the first separator; input with no separator leaves
            // only parts[0], and reading parts[1] then throws IndexOutOfRangeException.
            var parts = s.Split(Separator, 2, StringSplitOptions.None);

            return new AntiCsrfToken(parts[0], DateTimeOffset.Parse(parts[1]));
        }

        public string User { get; }
        public DateTimeOffset Date { get; }

        public override string ToString()
        {
            // The "o" format keeps the offset and full precision, so DateTimeOffset.Parse in
            // FromString restores the same instant.
            return this.User + Separator[0] + this.Date.ToString("o");
        }
    }
}
