/*
 * Checks that ParseLicense answers null for any key it cannot accept, and that Safety's signature
 * check and AES decryption follow their documented layouts.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Evrerel.Security;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evrerel.License.Tests;

/// <summary>
/// The signature and decryption rules, with a key pair and key of the test's own.
/// </summary>
public class SafetyTests
{
    /// <summary>
    /// The cases run from null and empty, through a key with no signature part, an empty one, two
    /// of them or one not in base64, to a well-formed signature that does not verify.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("no signature part")]
    [InlineData("text|signed=")]
    [InlineData("text|signed=c2ln|signed=c2ln")]
    [InlineData("text|signed=not base64!")]
    [InlineData("text|signed=c2lnbmVk")]
    public void ParseLicense_TurnsDownEmptyMalformedOrUnverifiedKey(string key)
    {
        using var provider = TestServices.Build();

        Assert.Null(provider.CreateScope().ServiceProvider.License().ParseLicense(key));
    }

    [Fact]
    public void RSASignatureValidate_AcceptsOnlyTheSignatureOfTheText()
    {
        using var rsa = RSA.Create(2048);
        var publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        var signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes("encrypted text"),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        Assert.True(Safety.RSASignatureValidate(publicKey, "encrypted text", signature));
        Assert.False(Safety.RSASignatureValidate(publicKey, "encrypted text!", signature));
        // Bad base64 in the signature answers false instead of throwing.
        Assert.False(Safety.RSASignatureValidate(publicKey, "encrypted text", "not base64!"));
        // A key string other than the pair's public key answers false as well.
        Assert.False(Safety.RSASignatureValidate("bm90IGEga2V5", "encrypted text", signature));
    }

    [Fact]
    public void DecryptAES_ReadsIvThenCiphertextUnderSha256OfKey()
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("my key"));
        // The ciphertext is prefixed with the IV below, the layout DecryptAES reads.
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes("{\"SystemId\":\"MAIN\"}"), aes.IV);
        var text = Convert.ToBase64String([.. aes.IV, .. cipher]);

        Assert.Equal("{\"SystemId\":\"MAIN\"}", Safety.DecryptAES(text, "my key"));
        // A wrong key derives a different AES key, and here the padding check throws instead of
        // returning text.
        Assert.Throws<CryptographicException>(() => Safety.DecryptAES(text, "other key"));
    }
}
