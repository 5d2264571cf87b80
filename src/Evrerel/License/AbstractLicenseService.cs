/*
 * Resolves the license that applies to a system catalog id and reports whether it is authorized,
 * expired or missing. Load fetches a license through the memory cache. On a cache miss it uses the
 * subclass's LoadLicense, or a generated test license when the host runs in Development, or a
 * default unlicensed entity when nothing is stored. The result is kept in CurrentLicense, which
 * GetLicenseStatus reads. License keys have the form payload|signed=signature: the RSA signature
 * is checked before the payload is AES-decrypted into JSON. Save stores the key through
 * SaveLicense and then cancels a shared token so every cached license entry expires at once.
 */
using System;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Evrerel.Security;

namespace Evrerel.License;

/// <summary>
/// Subclasses supply storage through LoadLicense and SaveLicense. TLicense needs a parameterless
/// constructor so that default and test licenses can be built with new.
/// </summary>
public abstract class AbstractLicenseService<TLicense, TLicenseConfig> : ILicenseService,
    ICacheClearable
    where TLicense : ILicenseEntity, new()
    where TLicenseConfig : class, ILicenseConfigEntity
{
    #region Fields and constructor

    /// <summary>
    /// Static, so it is shared by all instances of the same closed generic type. Every cache entry
    /// created by Load registers this source's token, so cancelling it in ResetCache evicts them
    /// all together.
    /// </summary>
    static CancellationTokenSource _resetCacheToken = new CancellationTokenSource();

    protected readonly IMemoryCache Cache;
    protected readonly ILicenseStore<TLicenseConfig> Db;
    private readonly IHostEnvironment _env;
    private readonly ISystemContext _systemService;

    public AbstractLicenseService(ILicenseStore<TLicenseConfig> licenseStore, IMemoryCache cache, IHostEnvironment env,
        ISystemContext systemService
    ) 
    {
        Db = licenseStore;
        Cache = cache;
        _env = env;
        _systemService = systemService;
    }

    #endregion

    #region 公钥，加密

    //公钥
    const string PUBLIC_KEY = @"MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAm55l8y8P1akSwH6HSG0CLW3QUTz9aoSopoAlGgZtqF/fzk7zzRYghy7uBfHeE1C5dH81geOJ28u5nGuP+s9VeJL/AZwVxT+3Skpq8adGA/zxwmr3iCaajSeBeiviMS/yDFEheKkTtwJy2zvqoTm28g19mR1va65vhk78ObOqByG6vDKQY/eGgZ/UMRFLqkJ7AJxRxExJEKt6DK/N+hrrUQ7Z810nw9b8FlMcqfKPnFPz2krsiDAddPUmzjaJMO5EqQxNuP7mObhlKADeJJpXwJfX7a3rkflF3sS5Dpn8xTeJwaV8mR1Qz89RtLjGrkKP7JfLiYQiVqScz8SrTI0OowIDAQAB";

    const string DECRYPT_KEY = @"<DECRYPT_KEY>";

    /// <summary>
    /// Returns null when no stored license can be read. Load then substitutes a default license
    /// that is cached for only five seconds.
    /// </summary>
    protected abstract ILicenseEntity LoadLicense(string systemCatalogId);

    /// <summary>
    /// The returned count is handed back unchanged by Save.
    /// </summary>
    protected abstract int SaveLicense(string systemCatalogId, string licenseKey);

    /// <summary>
    /// Set by Load. GetLicenseStatus reloads it when it is null or when its SystemId differs from
    /// the requested id, so it holds one system's license at a time.
    /// </summary>
    public ILicenseEntity CurrentLicense { get; protected set; }
    /// <summary>
    /// Lifetime of a cache entry for a found or development license. A missing license is cached
    /// for five seconds instead.
    /// </summary>
    private readonly TimeSpan DefaultExpiry = TimeSpan.FromDays(1);

    /// <summary>
    /// Returns the decrypted JSON, or an empty string when the key is null or empty, does not split
    /// into exactly two non-empty parts, or fails signature validation. Example: "abc|signed=xyz"
    /// gives the text "abc" and the signature "xyz". "abc|signed=" leaves one part after
    /// RemoveEmptyEntries and is rejected.
    /// </summary>
    protected string ParseLicenseAsString(string licenseKey)
    {
        string jsonString = "";
        if (!string.IsNullOrEmpty(licenseKey))
        {
            var splits = licenseKey.Split(new string[] { "|signed=" }, StringSplitOptions.RemoveEmptyEntries);
            if (splits.Length == 2)
            {
                var signedText = splits[0];
                var signed = splits[1];

                // The signature covers the still-encrypted text, so it is verified before
                // decryption.
                if (Safety.RSASignatureValidate(PUBLIC_KEY, signedText, signed))
                {
                    //解密数据
                    jsonString = Safety.DecryptAES(signedText, DECRYPT_KEY);
                }
            }
        }

        return jsonString;
    }

    /// <summary>
    /// Yields default(TLicense) when the key does not verify. A JSON error thrown by Deserialize is
    /// not caught here and reaches the caller.
    /// </summary>
    public ILicenseEntity ParseLicense(string licenseKey)
    {
        TLicense entity = default(TLicense);

        string jsonString = ParseLicenseAsString(licenseKey);

        if (!string.IsNullOrEmpty(jsonString))
        {
            entity = JsonSerializer.Deserialize<TLicense>(jsonString);
        }

        return entity;
    }

    public void Load(string systemCatalogId)
    {
        // 访问缓存, 如果没有则访问数据库
        var businessCacheKey = $"SYSTEM.LICENSE2.{systemCatalogId}";
        // The cache key includes the system id, so each system is cached separately. GetOrCreate
        // runs the factory only on a cache miss.
        var cachedLicense = Cache.GetOrCreate(businessCacheKey,
            (entry) =>
            {
                // 缓存满后 移除优先级低的, 同优先级的FIFO
                MemoryCacheEntryOptions opts = new MemoryCacheEntryOptions()
                    .SetPriority(CacheItemPriority.Normal)
                    .SetAbsoluteExpiration(DefaultExpiry);
                // Ties the entry to the current shared token so ResetCache can evict it before its
                // one-day expiry.
                opts.AddExpirationToken(new CancellationChangeToken(_resetCacheToken.Token));
                entry.SetOptions(opts);

                // In Development no stored license is consulted, and the generated test license
                // with a far-future expiry is cached.
                if (_env.IsDevelopment())
                {
                    return GenerateTestLicense(systemCatalogId);
                }

                var license = LoadLicense(systemCatalogId);
                if (license is null)
                {
                    // Shortens this entry's lifetime so storage is checked again after five
                    // seconds rather than after a day.
                    entry.SetAbsoluteExpiration(TimeSpan.FromSeconds(5));
                    return GenerateDefaultLicense(systemCatalogId);
                }

                return license;
            });

        CurrentLicense = cachedLicense ?? GenerateDefaultLicense(systemCatalogId);
    }


    /// <summary>
    /// 保存激活码
    /// </summary>
    /// <param name="systemCatalogId">系统识别码，只能切换成默认的</param>
    /// <param name="licenseKey"></param>
    /// <returns></returns>
    public int Save(string systemCatalogId, string licenseKey)
    {
        //保存授权信息
        int savedCount = SaveLicense(systemCatalogId, licenseKey);

        ResetCache();
        return savedCount;
    }

    /// <summary>
    /// For SystemLicense this works out as follows. The default license has ExpireTime MinValue
    /// plus 15 buffer days, which is long past, so it counts as expired and is mapped to
    /// Unauthorized. A real expiry whose buffer days have run out gives Expired, and anything else
    /// gives Authorized.
    /// </summary>
    public LicenseStatus GetLicenseStatus(string systemCatalogId)
    {
        if (systemCatalogId is null)
        {
            throw new ArgumentNullException(nameof(systemCatalogId));
        }

        // Reloads only when there is no license or the held license belongs to another system.
        if (CurrentLicense is null || CurrentLicense.SystemId != systemCatalogId)
        {
            Load(systemCatalogId);
        }

        if (CurrentLicense is null)
        {
            return LicenseStatus.Unauthorized;
        }

        if (CurrentLicense.LicenseExpired)
        {
            if (CurrentLicense.ExpireTime == DateTimeOffset.MinValue)
            {
                return LicenseStatus.Unauthorized;
            }

            return LicenseStatus.Expired;
        }

        return LicenseStatus.Authorized;
    }

    #endregion

    #region Hardware Info

    /// <summary>
    /// The disk part is always empty, so the result is the device id followed by a trailing "|".
    /// </summary>
    public string GetHardwareInfo()
    {
        return GetCPUId() + "|" + GetHardDiskId();
    }

    private string GetCPUId() => DeviceIdHelper.GetStableDeviceId();
    private string GetHardDiskId() => "";

    #endregion Hardware Info

    /// <summary>
    /// Per SystemLicense's docs, "**" in the flow type and language lists means unrestricted, and
    /// the quantity comments mark -1 as unlimited. The expiry is MaxValue minus 16 days, so adding
    /// the 15 buffer days in GetStopDate stays within the DateTimeOffset range.
    /// </summary>
    protected TLicense GenerateTestLicense(string systemCatalogId)
    {
        var systemName = _systemService.GetSystemName(systemCatalogId);

        var entity = new TLicense()
        {
            CpuId = GetCPUId(),
            HardDiskId = GetHardDiskId(),
            FlowTypes = JsonSerializer.Serialize(new string[] { "**" }), //所有都支持
            MultiLanguages = JsonSerializer.Serialize(new string[] { "**" }), //所有语言
            ExpireTime = DateTimeOffset.MaxValue.AddDays(-16), //不过期
            SystemId = systemCatalogId,
            SystemName = systemName,
            EmployeeQty = -1, //不限
            UserQty = -1, //不限
            BufferDays = 15,
        };

        var companies = new LicenseCompany[]
        {
            new LicenseCompany { Code = "TEST", Name = "测试公司", ShortName = "测试" }
        };

        entity.Company = JsonSerializer.Serialize(companies);
        entity.Memo = "开发授权";

        return entity;
    }

    /// <summary>
    /// Builds an entity with empty flow and language lists, no employees, one user and ExpireTime
    /// MinValue, which GetLicenseStatus reports as Unauthorized. A null system name becomes an
    /// empty string here.
    /// </summary>
    protected TLicense GenerateDefaultLicense(string systemCatalogId)
    {
        var systemName =_systemService.GetSystemName(systemCatalogId) ?? "";

        var entity = new TLicense()
        {
            CpuId = GetCPUId(),
            HardDiskId = GetHardDiskId(),
            FlowTypes = JsonSerializer.Serialize(new string[0]),
            MultiLanguages = JsonSerializer.Serialize(new string[0]),
            ExpireTime = DateTimeOffset.MinValue,
            SystemId = systemCatalogId,
            SystemName = systemName,
            EmployeeQty = 0,
            UserQty = 1,
            BufferDays = 15,
        };

        var companies = new LicenseCompany[]
        {
            new LicenseCompany { Code = "NO", Name = "测试公司", ShortName = "测试" }
        };

        entity.Company = JsonSerializer.Serialize(companies);
        entity.Memo = "未授权！如未购买请立即停止使用！如已购买请联系厂家更新授权。";

        return entity;
    }

    #region Clear Cache

    /// <summary>
    /// Cancelling fires the change token of every entry created under the old source and evicts
    /// them all. A new source is then installed so entries created later can be evicted by the next
    /// reset.
    /// </summary>
    public void ResetCache()
    {
        if (_resetCacheToken != null && !_resetCacheToken.IsCancellationRequested &&
            _resetCacheToken.Token.CanBeCanceled)
        {
            _resetCacheToken.Cancel();
            _resetCacheToken.Dispose();
        }

        _resetCacheToken = new CancellationTokenSource();
    }

    /// <summary>
    /// Removes entries by exact key, and license entries use the key
    /// SYSTEM.LICENSE2.{systemCatalogId}. Calling with no keys does nothing.
    /// </summary>
    public void ClearCaches(params string[] keys)
    {
        if (keys.Length == 0) return;

        foreach (var key in keys)
        {
            Cache.Remove(key);
        }
    }

    #endregion
}
