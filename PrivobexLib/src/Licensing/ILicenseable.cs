namespace Privobex.Licensing
{
    /// <summary>
    /// Lets a handler or feature state whether it needs a valid license.
    /// </summary>
    public interface ILicenseable
    {
        bool LicenseRequired { get; }
    }
}
