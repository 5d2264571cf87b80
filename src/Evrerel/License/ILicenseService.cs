/*
 * Declares the licence service and its result states; as the tests show, asking a system's status
 * also makes that system CurrentLicense.
 */
namespace Evrerel.License;

public enum LicenseStatus
{
    Unauthorized,
    Expired,
    Authorized,
}

public interface ILicenseService
{
    ILicenseEntity CurrentLicense { get; }

    ILicenseEntity ParseLicense(string licenseKey);

    void Load(string systemCatalogId);

    int Save(string systemCatalogId, string licenseKey);

    LicenseStatus GetLicenseStatus(string systemCatalogId);

    string GetHardwareInfo();
}
