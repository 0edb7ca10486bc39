namespace Privobex.Data
{
    /// <summary>
    /// A stored API key row; the configuration is the persisted XML of an ApiKey.
    /// </summary>
    public interface IApiKeyData
    {
        string ApiKey_Configuration { get; }
    }
}
