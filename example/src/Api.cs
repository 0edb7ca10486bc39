using Privobex.Web.Handlers.Api;

namespace Privobex.Example
{
    /// <summary>
    /// The native JSON API over ExampleDb, at /api/json (its help page) and /api/json/{method}.
    /// </summary>
    public sealed class ExampleJsonApi : JsonApiHandlerBase
    {
    }

    /// <summary>
    /// The SOAP API generated from the same methods, at /api/soap (?wsdl for its description).
    /// </summary>
    public sealed class ExampleSoapApi : SoapServiceHandlerBase
    {
        public ExampleSoapApi()
            : base("Privobex.Example")
        {
        }
    }
}
