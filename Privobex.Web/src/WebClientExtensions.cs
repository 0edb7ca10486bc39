/*
 * Adds a helper, hidden from editor IntelliSense, that downloads an address with WebClient and
 * parses the response as an XDocument.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Xml.Linq;

namespace Privobex.Web
{
    public static class WebClientExtensions
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static XDocument DownloadXml(this WebClient webClient, string address)
        {
            // A null or empty address is reported as ArgumentNullException; the response stream is
            // closed after parsing, even when parsing throws.
            if (webClient == null)
                throw new ArgumentNullException(nameof(webClient));
            if (string.IsNullOrEmpty(address))
                throw new ArgumentNullException(nameof(address));

            using (var stream = webClient.OpenRead(address))
            {
                return XDocument.Load(stream);
            }
        }
    }
}
