/*
 * Reads and writes licence keys in a database table, with one row per system catalog id, for the
 * licence logic in the base class. The constructor loads the default system's licence straight
 * away. Loading finds the row and parses its key. Saving updates that row, or adds one first, and
 * then writes the change.
 */
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;

namespace Evrerel.License;

/// <summary>
/// Keeps the licence key in the LicenseConfigs row whose SystemId is the system catalog id.
/// </summary>
public sealed class DBLicenseService<TLicenseConfig> :
    AbstractLicenseService<SystemLicense, TLicenseConfig>
    where TLicenseConfig : class, ILicenseConfigEntity, new()
{
    public DBLicenseService(ILicenseStore<TLicenseConfig> licenseStore,
        IMemoryCache cache,
        IHostEnvironment env,
        ISystemContext systemService
    ) : base(licenseStore, cache, env, systemService)
    {
        Load(systemService.GetDefaultSystemCatalogId());
    }

    protected override ILicenseEntity LoadLicense(string systemCatalogId)
    {
        // As in FileLicenseService, a read or parse error leaves the result null.
        try
        {
            var config = FindConfig(systemCatalogId);
            // A system with no row gives null, just as a failed parse does.
            return config is null ? null : ParseLicense(config.License);
        }
        catch
        {
            return null;
        }
    }

    protected override int SaveLicense(string systemCatalogId, string licenseKey)
    {
        var config = FindConfig(systemCatalogId);
        if (config is null)
        {
            // If no row exists yet, a new one is created with its SystemId set, so later lookups
            // find it.
            config = new TLicenseConfig() { SystemId = systemCatalogId };
            Db.LicenseConfigs.Add(config);
        }

        config.License = licenseKey;
        // Returns whatever count Db.SaveChanges gives back.
        return Db.SaveChanges();
    }

    /// <summary>
    /// If several rows share the id, only the first is used.
    /// </summary>
    private TLicenseConfig FindConfig(string systemCatalogId) =>
        Db.LicenseConfigs.FirstOrDefault(x => x.SystemId == systemCatalogId);
}
