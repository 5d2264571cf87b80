/*
 * Builds the provider every test uses, wiring the licence library as a caller would, and supplies
 * the config entity, context and system names it needs. Each call gets its own in-memory database
 * and memory cache, with the schema already created.
 */
using System;
using Evrerel;
using Evrerel.License;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Xunit;

// The licence cache's reset token is static and some tests change the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evrerel.License.Tests;

public class TestConfig : ILicenseConfigEntity
{
    public int Id { get; set; }
    public string SystemId { get; set; }
    public string License { get; set; }
}

public class LicenseContext : DbContext
{
    public LicenseContext(DbContextOptions<LicenseContext> options) : base(options) { }

    public DbSet<TestConfig> LicenseConfigs { get; set; }
}

public class TestSystems : ISystemContext
{
    /// <summary>
    /// The name is built from the id, so MAIN becomes System MAIN.
    /// </summary>
    public string GetSystemName(string systemCatalogId) => "System " + systemCatalogId;

    public string GetDefaultSystemCatalogId() => "MAIN";
}

/// <summary>
/// A caller's registration: memory cache, SQLite in memory, host environment, system context.
/// </summary>
public static class TestServices
{
    /// <summary>
    /// The memo a licence carries when no key verifies, as tests compare it.
    /// </summary>
    public const string DefaultMemo = "未授权！如未购买请立即停止使用！如已购买请联系厂家更新授权。";

    public static ServiceProvider Build(bool file = false, string environment = "Production")
    {
        // An in-memory SQLite database lasts only while its connection stays open, so this one
        // connection is opened here and shared by every context.
        var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        var services = new ServiceCollection();
        services.AddMemoryCache();
        services.AddDbContext<LicenseContext>(o => o.UseSqlite(connection));
        // Production by default; Development makes the service hand out its test licence.
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { EnvironmentName = environment });
        services.AddSingleton<ISystemContext, TestSystems>();
        if (file)
            services.AddEvrerelLicenseFileService<TestConfig, LicenseContext>();
        else
            services.AddEvrerelLicenseEFService<TestConfig, LicenseContext>();

        var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        // The schema is created before any test resolves the licence service, which reads the
        // table when built.
        scope.ServiceProvider.GetRequiredService<LicenseContext>().Database.EnsureCreated();
        return provider;
    }

    public static ILicenseService License(this IServiceProvider provider) =>
        provider.GetRequiredService<ILicenseService>();
}
