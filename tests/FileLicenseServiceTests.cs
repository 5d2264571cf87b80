/*
 * Checks the file-backed service: Save writes the key into License.json, a later scope reads that
 * key back unverified, and a broken file falls back to the default memo. The try/finally puts the
 * working directory back and deletes the folder even when an assertion fails.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evrerel.License.Tests;

/// <summary>
/// Changes the current directory, where the file service keeps License.json.
/// </summary>
public class FileLicenseServiceTests
{
    [Fact]
    public void FileService_SavesKeyInLicenseJsonOfCurrentDirectory()
    {
        var previous = Directory.GetCurrentDirectory();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Switching into a fresh temp folder keeps License.json away from other tests' files.
        Directory.SetCurrentDirectory(folder);
        try
        {
            using var provider = TestServices.Build(file: true);
            using (var scope = provider.CreateScope())
            {
                var service = scope.ServiceProvider.License();
                Assert.IsType<FileLicenseService<TestConfig>>(service);
                Assert.Equal(1, service.Save("MAIN", "text|signed=c2ln"));
            }

            Assert.Contains("\"License\":\"text|signed=c2ln\"", File.ReadAllText(Path.Combine(folder, "License.json")));
            using (var scope = provider.CreateScope())
            {
                // An unverified signature makes the stored key read as Unauthorized.
                Assert.Equal(LicenseStatus.Unauthorized, scope.ServiceProvider.License().GetLicenseStatus("MAIN"));
            }

            // A file that is not JSON is read as no licence.
            File.WriteAllText("License.json", "not json");
            // A new provider starts with an empty cache, so the broken file is read rather than a
            // cached licence.
            using var fresh = TestServices.Build(file: true);
            Assert.Equal(TestServices.DefaultMemo, fresh.CreateScope().ServiceProvider.License().CurrentLicense.Memo);
        }
        finally
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(folder, true);
        }
    }
}
