/*
 * Password-hashing helpers: PBKDF2 with an HMAC-SM3 PRF through BouncyCastle's PKCS#5 scheme 2
 * generator, random salts, and a constant-time comparison for checking a derived key against a
 * stored one.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Oblalix.Net.Security;

/// <summary>
/// PBKDF2（RFC 8018），PRF 为 HMAC-SM3。
/// </summary>
public static class Pbkdf2Sm3
{
    /// <summary>
    /// 由口令（UTF-8）与盐派生指定长度的密钥。
    /// </summary>
    public static byte[] DeriveKey(string password, byte[] salt, int iterations, int length)
    {
        var generator = new Pkcs5S2ParametersGenerator(new SM3Digest());
        generator.Init(Encoding.UTF8.GetBytes(password), salt, iterations);
        // The generator takes a size in bits, so length is in bytes times 8; 32 bytes asks for 256
        // bits, which is one SM3 block of output.
        return ((KeyParameter)generator.GenerateDerivedMacParameters(length * 8)).GetKey();
    }

    /// <summary>
    /// 用密码学安全的随机数生成盐。
    /// </summary>
    public static byte[] GenerateSalt(int size) => RandomNumberGenerator.GetBytes(size);

    /// <summary>
    /// 常量时间比较，长度不同返回 false。
    /// </summary>
    public static bool FixedTimeEquals(byte[] left, byte[] right) =>
        CryptographicOperations.FixedTimeEquals(left, right);
}
