/*
 * Encrypts and decrypts strings and byte arrays with SM4 in CBC mode with PKCS7 padding, through
 * BouncyCastle, as ABP's IStringEncryptionService. Each encryption draws a random 16-byte IV and
 * places it ahead of the ciphertext; the string form adds Base64 and the "v1:" marker. Keys come
 * from Pbkdf2Sm3 over the pass phrase and salt, falling back to the ABP option defaults. They are
 * cached per pair under a lock, so each pair is derived once per instance. Empty input, and text
 * without the marker, pass back unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Oblalix.Net.Security;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Volo.Abp.Security.Encryption;

namespace Oblalix.Web.Foundation.Security;

/// <summary>
/// 基于 SM4-CBC-PKCS7 的字符串加解密，替换 ABP 默认的 AES 实现。
///
/// 密文格式： v1:{Base64(随机 IV 16B || ciphertext)}
///
/// KDF：沿用 ABP 既有逻辑（passPhrase = options.DefaultPassPhrase，salt = options.DefaultSalt ?? byte[0]），
/// 仅把底层从 PBKDF2-HMAC-SHA256 换成 PBKDF2-HMAC-SM3（10000 次迭代，派生 16 字节 SM4 密钥）。
/// passPhrase/salt 保留是为了接口兼容，当前无调用方传入，固定常量即可（约定见设计文档，不可随意改动）。
/// </summary>
public class Sm4StringEncryptionService : IStringEncryptionService
{
    /// <summary>密文版本标记：无前缀视为明文，v1: 起表示 SM4 密文。</summary>
    public const string VersionPrefix = "v1:";

    /// <summary>
    /// SM4 has a 16-byte block, so the IV is one block; the key size is SM4's 128-bit key.
    /// </summary>
    private const int IvSizeBytes = 16;
    private const int KeySizeBytes = 16;
    /// <summary>
    /// PBKDF2-HMAC-SM3 迭代次数。等保测评未直接要求本项目具体数值，取 10000（国密方案常用档位）：
    /// 远高于固定密钥场景的一次性开销（派生密钥按 [口令, salt] 缓存，每进程最多算一次）。
    /// 注意：一旦有用户密码 KDF 场景，应优先选较慢的 KDF（如 PBKDF2/bcrypt/Argon2），
    /// 而不是继续提高本参数（双方相加没有意义）。
    /// </summary>
    private const int KdfIterations = 10000;

    private readonly AbpStringEncryptionOptions _options;

    /// <summary>
    /// Keyed by pass phrase and salt; entries are added and never removed, so the cache grows with
    /// each distinct pair used.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keyCache = new(StringComparer.Ordinal);
    private readonly object _keyLock = new();

    public Sm4StringEncryptionService(IOptions<AbpStringEncryptionOptions> options)
    {
        _options = options.Value;
    }

    public string Encrypt(string plainText, string? passPhrase = null, byte[]? salt = null)
    {
        // Null or empty text comes back as is, without the marker, and Decrypt hands it back
        // unchanged too.
        if (string.IsNullOrEmpty(plainText))
        {
            return plainText;
        }

        // E.g. "abc" is 3 UTF-8 bytes, padded to one 16-byte block; with the 16-byte IV that gives
        // 32 bytes, 44 Base64 characters, and 47 characters with the marker.
        var cipherBytes = Encrypt(Encoding.UTF8.GetBytes(plainText), passPhrase, salt);
        return VersionPrefix + Convert.ToBase64String(cipherBytes);
    }

    public string? Decrypt(string cipherText, string? passPhrase = null, byte[]? salt = null)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return cipherText;
        }

        // The marker check is ordinal and case-sensitive, so text starting with "V1:" is treated
        // as plain text.
        if (!cipherText.StartsWith(VersionPrefix, StringComparison.Ordinal))
        {
            // 无版本标记视为明文，原样返回
            return cipherText;
        }

        // Malformed Base64 after the marker throws FormatException instead of returning the input.
        var packed = Convert.FromBase64String(cipherText[VersionPrefix.Length..]);
        var plainBytes = Decrypt(packed, passPhrase, salt);
        return plainBytes == null ? null : Encoding.UTF8.GetString(plainBytes);
    }

    public byte[] Encrypt(byte[] plainBytes, string? passPhrase = null, byte[]? salt = null)
    {
        // 与 ABP 保持一致的契约：null/空数组原样返回
        if (plainBytes == null || plainBytes.Length == 0)
        {
            return plainBytes!;
        }

        var key = DeriveKey(passPhrase, salt);
        // A new random IV on each call makes equal plaintexts produce different ciphertexts.
        var iv = RandomNumberGenerator.GetBytes(IvSizeBytes);

        var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new SM4Engine()), new Pkcs7Padding());
        cipher.Init(true, new ParametersWithIV(new KeyParameter(key), iv));

        // GetOutputSize covers the padding; PKCS7 always adds bytes, so a 16-byte input yields 32
        // bytes of ciphertext.
        var cipherBytes = new byte[cipher.GetOutputSize(plainBytes.Length)];
        var len = cipher.ProcessBytes(plainBytes, 0, plainBytes.Length, cipherBytes, 0);
        len += cipher.DoFinal(cipherBytes, len);

        // Output layout is the IV first, then the ciphertext, which is how Decrypt splits it.
        var result = new byte[IvSizeBytes + len];
        Buffer.BlockCopy(iv, 0, result, 0, IvSizeBytes);
        Buffer.BlockCopy(cipherBytes, 0, result, IvSizeBytes, len);
        return result;
    }

    public byte[]? Decrypt(byte[]? cipherBytes, string? passPhrase = null, byte[]? salt = null)
    {
        // Input of 16 bytes or fewer cannot hold an IV plus a block, so it is returned unchanged
        // instead of decrypted.
        if (cipherBytes == null || cipherBytes.Length <= IvSizeBytes)
        {
            return cipherBytes;
        }

        var key = DeriveKey(passPhrase, salt);
        var iv = cipherBytes[..IvSizeBytes];
        var payload = cipherBytes[IvSizeBytes..];

        var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new SM4Engine()), new Pkcs7Padding());
        cipher.Init(false, new ParametersWithIV(new KeyParameter(key), iv));

        var plainBytes = new byte[cipher.GetOutputSize(payload.Length)];
        var len = cipher.ProcessBytes(payload, 0, payload.Length, plainBytes, 0);
        // DoFinal checks and strips the padding; a wrong key or a damaged payload usually fails
        // that check and throws.
        len += cipher.DoFinal(plainBytes, len);
        // The buffer was sized before padding was removed, so it is cut to the bytes actually
        // produced.
        return plainBytes[..len];
    }

    private byte[] DeriveKey(string? passPhrase, byte[]? salt)
    {
        // An empty pass phrase counts as missing, but an empty salt passed explicitly is used as
        // given; only a null salt falls back to DefaultSalt and then to an empty array.
        var normalizedPassPhrase = string.IsNullOrEmpty(passPhrase)
            ? _options.DefaultPassPhrase!
            : passPhrase!;
        var normalizedSalt = salt ?? _options.DefaultSalt ?? Array.Empty<byte>();

        // Base64 never contains "|", so the text after the last "|" is always the salt and
        // different pairs cannot collide.
        var cacheKey = normalizedPassPhrase + "|" + Convert.ToBase64String(normalizedSalt);
        // Derivation runs inside the lock, so concurrent first calls for one pair compute the key
        // once; FoundationServerModule registers this service as a singleton.
        lock (_keyLock)
        {
            if (_keyCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            var key = Pbkdf2Sm3.DeriveKey(normalizedPassPhrase, normalizedSalt, KdfIterations, KeySizeBytes);
            _keyCache[cacheKey] = key;
            return key;
        }
    }
}
