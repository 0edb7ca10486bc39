/*
 * Lets a handler state whether a request to it needs authentication.
 */
namespace Privobex.Web.Handlers
{
    public interface IAuthenticationRequired
    {
        bool AuthenticationRequired { get; }
    }
}
