/*
 * Checks the EF-backed service against its own in-memory database and memory cache per test.
 * Cached licences sit under SYSTEM.LICENSE2 plus the system id, so tests preset or inspect them
 * through IMemoryCache, covering loading at construction, saving, the development licence, buffer
 * days, the hardware id and cache clearing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evrerel.License.Tests;

public class LicenseServiceTests
{
    [Fact]
    public void EFService_LoadsDefaultSystemLicenceWhenBuilt()
    {
        using var provider = TestServices.Build();
        using var scope = provider.CreateScope();

        var service = scope.ServiceProvider.License();

        // Resolving the service alone loads the default system from ISystemContext, whose
        // TestSystems gives the name System MAIN, and caches it.
        Assert.IsType<DBLicenseService<TestConfig>>(service);
        Assert.Equal("MAIN", service.CurrentLicense.SystemId);
        Assert.Equal("System MAIN", service.CurrentLicense.SystemName);
        Assert.True(provider.GetRequiredService<IMemoryCache>().TryGetValue("SYSTEM.LICENSE2.MAIN", out _));
    }

    [Fact]
    public void Save_AddsOrUpdatesRowOfSystem_ResetsCache_NextScopeLoadsIt()
    {
        using var provider = TestServices.Build();
        var cache = provider.GetRequiredService<IMemoryCache>();
        using (var scope = provider.CreateScope())
        {
            var service = scope.ServiceProvider.License();
            // Each Save answers 1; the second save for MAIN replaces its row instead of adding
            // one.
            Assert.Equal(1, service.Save("MAIN", "first|signed=c2ln"));
            Assert.Equal(1, service.Save("HR", "second|signed=c2ln"));
            Assert.Equal(1, service.Save("MAIN", "third|signed=c2ln"));
            // Saving removed the cached MAIN licence, so the next load goes back to the store.
            Assert.False(cache.TryGetValue("SYSTEM.LICENSE2.MAIN", out _));
        }

        using (var scope = provider.CreateScope())
        {
            var rows = scope.ServiceProvider.GetRequiredService<LicenseContext>().LicenseConfigs
                .OrderBy(x => x.SystemId).Select(x => x.SystemId + "=" + x.License).ToArray();
            Assert.Equal(new[] { "HR=second|signed=c2ln", "MAIN=third|signed=c2ln" }, rows);

            // Built again from the store; the key is not signed by the licensor, so it does not verify.
            var service = scope.ServiceProvider.License();
            Assert.True(cache.TryGetValue("SYSTEM.LICENSE2.MAIN", out _));
            Assert.Equal(LicenseStatus.Unauthorized, service.GetLicenseStatus("MAIN"));
            // An unverified key gives the same default memo as a missing or unreadable one.
            Assert.Equal(TestServices.DefaultMemo, service.CurrentLicense.Memo);
        }
    }

    [Fact]
    public void Development_GivesUnrestrictedTestLicence()
    {
        using var provider = TestServices.Build(environment: "Development");
        var service = provider.CreateScope().ServiceProvider.License();

        // Development needs no stored key: any system reads as Authorized, with a memo of its own
        // and the flow type list **.
        Assert.Equal(LicenseStatus.Authorized, service.GetLicenseStatus("HR"));
        Assert.Equal("开发授权", service.CurrentLicense.Memo);
        Assert.Equal(new[] { "**" }, ((SystemLicense)service.CurrentLicense).LicensedFlowTypes);
        Assert.Throws<ArgumentNullException>(() => service.GetLicenseStatus(null));
    }

    /// <summary>
    /// With 15 buffer days, expiry 20 days ago is 5 days past the buffer and reads Expired; 10 days
    /// ago is still within it and reads Authorized.
    /// </summary>
    [Theory]
    [InlineData(-20, LicenseStatus.Expired)]
    [InlineData(-10, LicenseStatus.Authorized)]
    public void Status_OfCachedLicence_CountsBufferDays(int expiredDaysAgo, LicenseStatus expected)
    {
        using var provider = TestServices.Build();
        // Presetting the cache entry means the service never reaches the store for OLD, which has
        // no row.
        provider.GetRequiredService<IMemoryCache>().Set("SYSTEM.LICENSE2.OLD", new SystemLicense
        {
            SystemId = "OLD", ExpireTime = DateTimeOffset.UtcNow.AddDays(expiredDaysAgo), BufferDays = 15,
        });
        var service = provider.CreateScope().ServiceProvider.License();

        Assert.Equal(expected, service.GetLicenseStatus("OLD"));
        Assert.Equal("OLD", service.CurrentLicense.SystemId);
    }

    [Fact]
    public void HardwareInfo_IsHashOfMachineIdAndEmptyDiskPart()
    {
        using var provider = TestServices.Build();
        var info = provider.CreateScope().ServiceProvider.License().GetHardwareInfo();

        // The machine id is read only where the file exists; elsewhere the id is a GUID, and in
        // both cases the disk part after the bar is empty.
        var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        if (machineId != "")
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machineId))) + "|", info);
        else
            Assert.True(Guid.TryParse(info.TrimEnd('|'), out _));
    }

    [Fact]
    public void CacheClearable_ResetsAllOrClearsNamedKeys()
    {
        using var provider = TestServices.Build();
        var cache = provider.GetRequiredService<IMemoryCache>();
        var service = provider.CreateScope().ServiceProvider.License();
        service.Load("HR");
        var clearable = Assert.IsAssignableFrom<ICacheClearable>(service);

        // ResetCache drops every licence entry, both MAIN cached at construction and HR from Load.
        clearable.ResetCache();
        Assert.False(cache.TryGetValue("SYSTEM.LICENSE2.MAIN", out _));
        Assert.False(cache.TryGetValue("SYSTEM.LICENSE2.HR", out _));

        service.Load("MAIN");
        service.Load("HR");
        // Called with no keys, ClearCaches removes nothing, so MAIN stays cached.
        clearable.ClearCaches();
        clearable.ClearCaches("SYSTEM.LICENSE2.HR");
        Assert.True(cache.TryGetValue("SYSTEM.LICENSE2.MAIN", out _));
        Assert.False(cache.TryGetValue("SYSTEM.LICENSE2.HR", out _));
    }
}
