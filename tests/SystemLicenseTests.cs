/*
 * Checks SystemLicense on its own, without services: how it reads its JSON text fields and how
 * BufferDays shift expiry.
 */
using System;
using Xunit;

namespace Evrerel.License.Tests;

public class SystemLicenseTests
{
    [Fact]
    public void LicensedLists_ReadTheirJson_NullStaysNull_MalformedIsHandled()
    {
        var license = new SystemLicense
        {
            Company = "[{\"Code\":\"C1\",\"Name\":\"Company\",\"ShortName\":\"Co\"}]",
            FlowTypes = "[\"A\",\"B\"]",
            MultiLanguages = "[\"**\"]",
        };
        Assert.Equal("C1", Assert.Single(license.LicensedCompanies).Code);
        Assert.Equal(new[] { "A", "B" }, license.LicensedFlowTypes);
        Assert.Equal(new[] { "**" }, license.LicensedLanguages);

        var malformed = new SystemLicense { Company = "{", FlowTypes = "{", MultiLanguages = "{" };
        // Malformed company JSON falls back to one entry coded ER, while the string lists fall
        // back to empty.
        Assert.Equal("ER", Assert.Single(malformed.LicensedCompanies).Code);
        Assert.Empty(malformed.LicensedFlowTypes);
        Assert.Empty(malformed.LicensedLanguages);

        // Unset fields give null lists, not empty ones.
        var empty = new SystemLicense();
        Assert.Null(empty.LicensedCompanies);
        Assert.Null(empty.LicensedFlowTypes);
        Assert.Null(empty.LicensedLanguages);
    }

    /// <summary>
    /// With 15 buffer days: expiry tomorrow is neither; one day ago is expiring soon but not
    /// expired; sixteen days ago is past the buffer and expired.
    /// </summary>
    [Theory]
    [InlineData(1, false, false)]
    [InlineData(-1, true, false)]
    [InlineData(-16, false, true)]
    public void Expiry_CountsBufferDays(int expireInDays, bool expireSoon, bool expired)
    {
        var license = new SystemLicense { ExpireTime = DateTimeOffset.UtcNow.AddDays(expireInDays), BufferDays = 15 };

        Assert.Equal(expireSoon, license.LicenseExpireSoon);
        Assert.Equal(expired, license.LicenseExpired);
    }
}
