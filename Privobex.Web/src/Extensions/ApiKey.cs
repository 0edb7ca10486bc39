namespace Privobex.Extensions
{
    /// <summary>
    /// What an API key allows, read from its stored configuration.
    /// </summary>
    public sealed class ApiKey
    {
        public bool AllowNativeApi { get; set; }
        public bool DoNotLogRequest { get; set; }
        public bool DoNotLogResponse { get; set; }
    }
}
