/*
 * Declares a licence's fields: hardware ids, the system and expiry it covers, counts, and text
 * fields that SystemLicense reads as JSON lists.
 */
using System;

namespace Evrerel.License;

public interface ILicenseEntity
{
    string CpuId { get; set; }
    string HardDiskId { get; set; }
    string FlowTypes { get; set; }
    string MultiLanguages { get; set; }
    DateTimeOffset ExpireTime { get; set; }
    string SystemId { get; set; }
    string SystemName { get; set; }
    int EmployeeQty { get; set; }
    int UserQty { get; set; }
    int BufferDays { get; set; }
    string Company { get; set; }
    string Memo { get; set; }
    /// <summary>
    /// Computed, not stored; in SystemLicense it turns true only once BufferDays have passed beyond
    /// ExpireTime.
    /// </summary>
    bool LicenseExpired { get; }
}

/// <summary>
/// The caller's stored licence key, one per system catalog id.
/// </summary>
public interface ILicenseConfigEntity
{
    string SystemId { get; set; }
    string License { get; set; }
}
