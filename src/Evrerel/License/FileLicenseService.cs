/*
 * Keeps the license key in License.json in the process's current working directory, stored as a
 * serialized TLicenseConfig whose License property holds the signed key. The constructor loads the
 * license for the default system catalog id straight away. LoadLicense verifies and decrypts the
 * stored key through ParseLicense into a SystemLicense.
 */
using System.Text;
using System.Text.Json;
using System.IO;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Evrerel.Security;

namespace Evrerel.License
{
    public sealed class FileLicenseService<TLicenseConfig> :
        AbstractLicenseService<SystemLicense, TLicenseConfig>
        where TLicenseConfig : class, ILicenseConfigEntity, new()
    {
        public FileLicenseService(ILicenseStore<TLicenseConfig> licenseStore,
            IMemoryCache cache,
            IHostEnvironment env,
            ISystemContext systemService
        ) : base(licenseStore, cache, env, systemService)
        {
            // Running Load during construction sets CurrentLicense before first use. On a cache
            // miss this reaches LoadLicense.
            Load(systemService.GetDefaultSystemCatalogId());
        }


        /// <summary>
        /// A missing file, invalid JSON or any exception from ParseLicense all return null, which
        /// makes Load fall back to the default license.
        /// </summary>
        protected override ILicenseEntity LoadLicense(string systemCatalogId)
        {
            ILicenseEntity licenseEntity = null;
            var path = Directory.GetCurrentDirectory();
            var filePath = Path.Combine(path, "License.json");

            if (File.Exists(filePath))
            {
                using (var sr = new StreamReader(filePath))
                {
                    try
                    {
                        TLicenseConfig licenseConfig = JsonSerializer.Deserialize<TLicenseConfig>(sr.BaseStream);
                        if (licenseConfig is not null)
                        {
                            licenseEntity = ParseLicense(licenseConfig.License);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return licenseEntity; //可能为空
        }

        /// <summary>
        /// File.Create truncates any existing file, so the previous key is replaced. The system id
        /// is not written, and the method always returns 1.
        /// </summary>
        protected override int SaveLicense(string systemCatalogId, string licenseKey)
        {
            TLicenseConfig licenseConfig = new TLicenseConfig() { License = licenseKey, };
            var jsonString = JsonSerializer.Serialize(licenseConfig);
            var path = Directory.GetCurrentDirectory();
            path = Path.Combine(path, "License.json");
            var fs = File.Create(path); //创建写入文件 
            byte[] data = new UTF8Encoding().GetBytes(jsonString);
            fs.Write(data, 0, data.Length);
            fs.Flush();
            fs.Close();
            return 1;
        }
    }
}
