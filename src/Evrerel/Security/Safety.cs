using System;
using System.Security.Cryptography;
using System.Text;

namespace Evrerel.Security;

public static class Safety
{
    /// <summary>
    /// Checks a base64 RSA PKCS#1 v1.5 signature over the SHA-256 of the text's UTF-8 bytes against
    /// a base64 DER SubjectPublicKeyInfo key. Answers false for a key or signature that is not
    /// valid base64 or not a key.
    /// </summary>
    public static bool RSASignatureValidate(string publicKey, string text, string signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The text is base64 of a 16-byte IV followed by AES-CBC ciphertext with PKCS7 padding; the
    /// AES key is the SHA-256 of the key's UTF-8 bytes.
    /// </summary>
    public static string DecryptAES(string text, string key)
    {
        var data = Convert.FromBase64String(text);
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}
