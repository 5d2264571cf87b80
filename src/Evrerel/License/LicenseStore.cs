/*
 * Exposes the license configuration table of an Entity Framework Core DbContext through
 * ILicenseStore. Reads go to Context.Set<TLicenseConfig>() and writes go to the context's
 * SaveChanges.
 */
using Microsoft.EntityFrameworkCore;

namespace Evrerel.License;

public interface ILicenseDbContext<TLicenseConfig> where TLicenseConfig : class
{
    DbSet<TLicenseConfig> LicenseConfigs { get; set; }
}

public interface ILicenseStore<TLicenseConfig> : ILicenseDbContext<TLicenseConfig>
    where TLicenseConfig : class
{
    int SaveChanges();
}

public class LicenseStore<TLicenseConfig, TContext> : ILicenseStore<TLicenseConfig>
    where TLicenseConfig : class where TContext:DbContext
{
    public LicenseStore(TContext context) => Context = context;

    public TContext Context { private set; get; }
    public DbSet<TLicenseConfig> LicenseConfigs
    {
        get => Context.Set<TLicenseConfig>();
        set => value = Context.Set<TLicenseConfig>();
    }


    /// <summary>
    /// Returns the number of state entries written, as DbContext.SaveChanges reports.
    /// </summary>
    public int SaveChanges()
    {
        return Context.SaveChanges();
    }
}
