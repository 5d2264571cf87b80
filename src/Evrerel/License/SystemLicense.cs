/*
 * Holds the terms of one license: device ids, expiry, buffer days, system, quantities, and
 * JSON-encoded lists of companies, flow types and languages. The [NotMapped] members are computed.
 * The Licensed* properties decode their JSON string on every read. The expiry flags compare the
 * expiry date, and the expiry plus BufferDays, against the current UTC time.
 */
using System;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace Evrerel.License;

public class SystemLicense : ILicenseEntity
{
    /// <summary>
    /// 设备唯一标识
    /// </summary>
    public string CpuId { get; set; }

    /// <summary>
    /// 设备磁盘唯一标识
    /// </summary>
    public string HardDiskId { get; set; }

    /// <summary>
    /// 过期时间(UTC C#版本6.0)
    /// </summary>
    public DateTimeOffset ExpireTime { get; set; }
    
    /// <summary>
    /// Computed on each read. NotMapped keeps it out of the Entity Framework model.
    /// </summary>
    [NotMapped]
    public DateTimeOffset ExpireTimeLocal => ExpireTime.ToLocalTime();
    

    /// <summary>
    /// 缓冲期
    /// </summary>
    public int BufferDays { get; set; }

    /// <summary>
    /// 系统识别码，保留 (SIS-PS, SIS-XBRL,SIS-SWIFT)
    /// </summary>
    public string SystemId { get; set; }

    /// <summary>
    /// 系统名字
    /// </summary>
    public string SystemName { get; set; }

    public string Company { get; set; }
    
    /// <summary>
    /// Deserialized again on every access, and null when Company is null. Invalid JSON gives a
    /// single entry with code ER whose name is the base exception message. JsonIgnore keeps this
    /// property out of license JSON.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public LicenseCompany[] LicensedCompanies
    {
        get
        {
            LicenseCompany[] companies = null;
            try
            {
                if (Company is not null)
                {
                    companies = System.Text.Json.JsonSerializer.Deserialize<LicenseCompany[]>(Company);
                }
            }
            catch (Exception ex)
            {
                companies = new LicenseCompany[]
                {
                    new() { Code = "ER", Name = ex.GetBaseException().Message, ShortName = "错误" }
                };
            }

            return companies;
        }
    }

    /// <summary>
    /// 授权类型列表，json string[], 如果包含 "**" 表示无限制
    /// </summary>
    public string FlowTypes { get; set; }
    
    /// <summary>
    /// Null when FlowTypes is null and empty when the JSON is invalid.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public string[] LicensedFlowTypes
    {
        get
        {
            string[] list = null;
            try
            {
                if (FlowTypes is not null)
                {
                    list = System.Text.Json.JsonSerializer.Deserialize<string[]>(FlowTypes);
                }
            }
            catch
            {
                list = new string[0];
            }

            return list;
        }
    }


    /// <summary>
    /// 支持语言列表,json string[] 如包含 "**" 表示无限制
    /// </summary>
    public string MultiLanguages { get; set; }
    
    /// <summary>
    /// Follows the same rules as LicensedFlowTypes, applied to MultiLanguages.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public string[] LicensedLanguages
    {
        get
        {
            string[] list = null;
            try
            {
                if (MultiLanguages is not null)
                {
                    list = System.Text.Json.JsonSerializer.Deserialize<string[]>(MultiLanguages);
                }
            }
            catch
            {
                list = new string[0];
            }

            return list;
        }
    }

    /// <summary>
    /// 授权员工数量
    /// </summary>
    public int EmployeeQty { get; set; }

    /// <summary>
    /// 授权在线人数
    /// </summary>
    public int UserQty { get; set; }

    /// <summary>
    /// 授权流程定义数量
    /// </summary>
    public int FlowQty { get; set; }

    /// <summary>
    ///  授权公司数量...废除
    /// </summary>
    public int CompanyQty { get; set; }

    /// <summary>
    /// 备注
    /// </summary>
    public string Memo { get; set; }

    /// <summary>
    /// True inside the buffer window, where the expiry has passed but expiry plus BufferDays has
    /// not. Example: an expiry 10 days ago with BufferDays 15 gives a stop date 5 days ahead, so
    /// this is true and LicenseExpired is false.
    /// </summary>
    [NotMapped]
    public bool LicenseExpireSoon => GetExpireDate().ToUniversalTime() < DateTimeOffset.UtcNow &&
                                     GetStopDate().ToUniversalTime() >= DateTimeOffset.UtcNow;

    /// <summary>
    /// True once expiry plus BufferDays lies in the past. With BufferDays 0 it turns true at the
    /// expiry itself.
    /// </summary>
    [NotMapped]
    public bool LicenseExpired => GetStopDate().ToUniversalTime() < DateTimeOffset.UtcNow;

    public DateTimeOffset GetExpireDate()
    {
        return ExpireTime.ToLocalTime();
    }

    /// <summary>
    /// Adds BufferDays to the local expiry. Example: BufferDays 15 on an expiry of the 1st gives
    /// the 16th.
    /// </summary>
    public DateTimeOffset GetStopDate()
    {
        var endDate = GetExpireDate();
        // 加上设置的缓冲天数
        endDate = endDate.AddDays(BufferDays);

        return endDate.ToLocalTime();
    }
}
