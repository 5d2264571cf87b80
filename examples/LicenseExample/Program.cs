// A caller of the licence library: registers it, saves a key and shows the licence.
// Arguments: db|file [system id] [key]
using System;
using System.Collections.Generic;
using Evrerel;
using Evrerel.License;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
// Keeps EF Core to warnings so only this program's lines are printed.
builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
builder.Services.AddMemoryCache();
// The stored keys live in a SQLite file in the working directory.
builder.Services.AddDbContext<ExampleContext>(o => o.UseSqlite("Data Source=license.db"));
builder.Services.AddSingleton<ISystemContext, ExampleSystems>();
// A first argument of file stores keys in License.json in the current directory; anything else
// uses the EF table.
if (args.Length > 0 && args[0] == "file")
    builder.Services.AddEvrerelLicenseFileService<LicenseConfig, ExampleContext>();
else
    builder.Services.AddEvrerelLicenseEFService<LicenseConfig, ExampleContext>();
using var host = builder.Build();

// Without a second argument this is the default id, MAIN.
var systemId = args.Length > 1 ? args[1] : host.Services.GetRequiredService<ISystemContext>().GetDefaultSystemCatalogId();
using (var scope = host.Services.CreateScope())
{
    // The table must exist first, because the EF service loads the default system's licence when
    // it is resolved.
    scope.ServiceProvider.GetRequiredService<ExampleContext>().Database.EnsureCreated();
    var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();
    Console.WriteLine($"Hardware id: {license.GetHardwareInfo()}");
    // Save answers 1 for the one key written and clears the cached licence.
    if (args.Length > 2)
        Console.WriteLine($"Saved: {license.Save(systemId, args[2])}");
}

// A new scope builds a new service, which reads the saved key back.
using (var scope = host.Services.CreateScope())
{
    var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();
    Console.WriteLine($"System: {systemId}");
    // Asking the status loads that system, so CurrentLicense below describes it.
    Console.WriteLine($"Status: {license.GetLicenseStatus(systemId)}");
    Console.WriteLine($"Licence: {license.CurrentLicense.SystemName} - {license.CurrentLicense.Memo}");
}

public class LicenseConfig : ILicenseConfigEntity
{
    public int Id { get; set; }
    public string SystemId { get; set; }
    public string License { get; set; }
}

public class ExampleContext : DbContext
{
    public ExampleContext(DbContextOptions<ExampleContext> options) : base(options) { }

    public DbSet<LicenseConfig> LicenseConfigs { get; set; }
}

public class ExampleSystems : ISystemContext
{
    static readonly Dictionary<string, string> Names = new() { ["MAIN"] = "Main system", ["HR"] = "HR system" };

    public string GetSystemName(string systemCatalogId) => Names.GetValueOrDefault(systemCatalogId);

    public string GetDefaultSystemCatalogId() => "MAIN";
}
