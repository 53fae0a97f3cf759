using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Oblalix.Net.Security;

namespace Oblalix.Web.Foundation.Security;

/// <summary>
/// 基于 SM3 + PBKDF2 的密码哈希器（<see cref="IPasswordHasher{TUser}"/> 实现）
/// <para>
/// 算法说明：
/// <list type="bullet">
///   <item><description>底层密钥派生函数 PRF 使用国密 SM3，而非 ASP.NET Core Identity 默认的 HMACSHA256/512；</description></item>
///   <item><description>散列值格式：<c>$pbkdf2-sm3$v=1$i=&lt;iters&gt;$&lt;b64-salt&gt;$&lt;b64-hash&gt;</c>；</description></item>
///   <item><description>迭代次数放在散列值内部，方便后续升级迭代次数而不破坏已存散列；</description></item>
///   <item><description>常量时间比较 + <see cref="PasswordVerificationResult.SuccessRehashNeeded"/> 支持迭代次数变更后自动升级。</description></item>
/// </list>
/// </para>
/// </summary>
public class Sm3PasswordHasher<TUser> : IPasswordHasher<TUser> where TUser : class
{
    /// <summary>算法标签，写入散列值的第二段，供识别/迁移判断。</summary>
    public const string Scheme = "pbkdf2-sm3";

    /// <summary>散列值格式版本号，写入散列值第三段；未来结构变更时递增以便兼容旧数据。</summary>
    public const int FormatVersion = 1;

    /// <summary>散列值分隔符。</summary>
    private const char Separator = '$';

    /// <summary>格式版本段前缀。</summary>
    private const string VersionPrefix = "v=";

    /// <summary>迭代次数段前缀。</summary>
    private const string IterationsPrefix = "i=";

    /// <summary>
    /// 默认迭代次数（回退值）。仅用于未配置时的兜底，
    /// 实际项目中应通过 <see cref="Sm3PasswordHasherOptions"/> 覆盖。
    /// </summary>
    private const int DefaultIterations = 100_000;

    /// <summary>预期的散列段数：空头段 + scheme + version + iterations + salt + hash = 6。</summary>
    private const int ExpectedSegmentCount = 6;

    private readonly Sm3PasswordHasherOptions _options;

    /// <summary>
    /// 构造函数（依赖注入）。
    /// </summary>
    public Sm3PasswordHasher(IOptions<Sm3PasswordHasherOptions> options)
    {
        // A null options value falls back to the defaults.
        _options = options.Value ?? new Sm3PasswordHasherOptions();
    }

    /// <summary>当前配置的迭代次数。</summary>
    public int Iterations => _options.Iterations > 0 ? _options.Iterations : DefaultIterations;

    /// <summary>
    /// 对明文密码进行哈希，返回格式化字符串。
    /// </summary>
    public string HashPassword(TUser user, string password)
    {
        ArgumentNullException.ThrowIfNull(password);

        // This same value decides SuccessRehashNeeded in VerifyHashedPassword. A zero or negative
        // setting falls back to 100 000.
        var iterations = Iterations;
        // Zero or negative sizes fall back to 16 and 32 bytes.
        var saltSize = _options.SaltSizeBytes > 0 ? _options.SaltSizeBytes : 16;
        var hashSize = _options.HashSizeBytes > 0 ? _options.HashSizeBytes : 32;

        var salt = Pbkdf2Sm3.GenerateSalt(saltSize);
        var hash = Pbkdf2Sm3.DeriveKey(password, salt, iterations, hashSize);

        // 格式：$pbkdf2-sm3$v=1$i=100000$<base64-salt>$<base64-hash>
        // 前置空段保证以 '$' 开头
        // With defaults, a 16-byte salt is 22 Base64 characters (24 minus "==") and a 32-byte hash
        // is 43 (44 minus "="), giving "$pbkdf2-sm3$v=1$i=100000$<22>$<43>".
        var components = new[]
        {
            string.Empty,
            Scheme,
            VersionPrefix + FormatVersion,
            IterationsPrefix + iterations,
            ToBase64NoPadding(salt),
            ToBase64NoPadding(hash)
        };

        return string.Join(Separator, components);
    }

    /// <summary>
    /// 校验明文密码是否与已存散列值匹配。
    /// </summary>
    public PasswordVerificationResult VerifyHashedPassword(
        TUser user,
        string hashedPassword,
        string providedPassword)
    {
        // An empty but non-null password is still verified; only null or a blank stored hash fail
        // early.
        if (string.IsNullOrWhiteSpace(hashedPassword) || providedPassword is null)
        {
            return PasswordVerificationResult.Failed;
        }

        // 1) 拆分并校验格式
        if (!TryParse(hashedPassword, out var iterations, out var salt, out var expectedHash))
        {
            // 非本算法散列值（例如历史数据）视为校验失败
            return PasswordVerificationResult.Failed;
        }

        // 2) 重新派生散列并常量时间比较
        var derived = Pbkdf2Sm3.DeriveKey(providedPassword, salt, iterations, expectedHash.Length);
        // The stored salt, iteration count and hash length are reused, so hashes made under other
        // size settings still verify. Only an iteration mismatch triggers a rehash.
        if (!Pbkdf2Sm3.FixedTimeEquals(derived, expectedHash))
        {
            return PasswordVerificationResult.Failed;
        }

        // 3) 匹配了但迭代次数与当前配置不一致 → 请求调用方重算散列
        if (iterations != Iterations)
        {
            // Requested whether the stored count is lower or higher than the current one.
            return PasswordVerificationResult.SuccessRehashNeeded;
        }

        return PasswordVerificationResult.Success;
    }

    // ===================== 辅助：解析 / 格式 =====================

    /// <summary>
    /// 判断给定散列是否由本算法生成（用于多算法场景下的分流判断）。
    /// </summary>
    public static bool IsSm3PasswordHash(string? hashedPassword)
    {
        if (string.IsNullOrWhiteSpace(hashedPassword))
        {
            return false;
        }

        // This is only a prefix check; TryParse may still reject the value.
        return hashedPassword.StartsWith(Separator + Scheme + Separator, StringComparison.Ordinal);
    }

    /// <summary>
    /// 解析格式字符串：
    /// <c>$pbkdf2-sm3$v=1$i=&lt;iters&gt;$&lt;b64-salt&gt;$&lt;b64-hash&gt;</c>
    /// </summary>
    /// <param name="hashedPassword">已存散列值。</param>
    /// <param name="iterations">输出迭代次数。</param>
    /// <param name="salt">输出盐值字节数组。</param>
    /// <param name="hash">输出散列值字节数组。</param>
    /// <returns>解析成功返回 <c>true</c>；格式不匹配或版本不支持返回 <c>false</c>。</returns>
    /// <remarks>
    /// <b>空串边界说明</b>：此格式的首字符为分隔符 <c>$</c>（即首段为空），
    /// 因此调用 <see cref="string.Split(char, StringSplitOptions)"/> 时
    /// <b>必须不能</b>使用 <see cref="StringSplitOptions.RemoveEmptyEntries"/>，
    /// 否则空的首段会被剔除，片段数变为 5，导致恒解析失败。
    /// </remarks>
    public static bool TryParse(string? hashedPassword, out int iterations, out byte[] salt, out byte[] hash)
    {
        iterations = 0;
        salt = Array.Empty<byte>();
        hash = Array.Empty<byte>();

        // 使用默认选项拆分，保留空的首段
        var segments = hashedPassword!.Split(Separator);
        // The value must start with '$' and hold exactly five more '$'-separated parts. Base64 has
        // no '$', so salt and hash cannot add segments.
        if (segments.Length != ExpectedSegmentCount || segments[0].Length != 0)
        {
            return false;
        }

        // segments[1]: 算法标签
        if (!string.Equals(segments[1], Scheme, StringComparison.Ordinal))
        {
            return false;
        }

        // segments[2]: 格式版本（v=N）
        if (!segments[2].StartsWith(VersionPrefix, StringComparison.Ordinal)
            || !int.TryParse(segments[2].AsSpan(VersionPrefix.Length), out var version)
            || version != FormatVersion)
        {
            // Any version other than 1 is rejected, so a new format version needs its own parsing
            // here.
            return false;
        }

        // segments[3]: 迭代次数（i=N）
        if (!segments[3].StartsWith(IterationsPrefix, StringComparison.Ordinal)
            || !int.TryParse(segments[3].AsSpan(IterationsPrefix.Length), out iterations)
            || iterations <= 0)
        {
            return false;
        }

        // segments[4] / segments[5]: 盐 / 散列（Base64，无 padding）
        if (!TryFromBase64NoPadding(segments[4], out salt)
            || !TryFromBase64NoPadding(segments[5], out hash))
        {
            return false;
        }

        return salt.Length > 0 && hash.Length > 0;
    }

    /// <summary>
    /// 将字节数组编码为不含 padding 的 Base64 字符串。
    /// </summary>
    private static string ToBase64NoPadding(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=');

    /// <summary>
    /// 将不含 padding 的 Base64 字符串解码为字节数组。
    /// </summary>
    private static bool TryFromBase64NoPadding(string? value, out byte[] data)
    {
        data = Array.Empty<byte>();
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // 补齐 padding
        var mod = value.Length % 4;
        string? padded = mod switch
        {
            0 => value,
            2 => value + "==",
            3 => value + "=",
            _ => null
        };

        if (padded is null)
        {
            return false;
        }

        try
        {
            data = Convert.FromBase64String(padded);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>
/// <see cref="Sm3PasswordHasher{TUser}"/> 可配置项。
/// </summary>
public class Sm3PasswordHasherOptions
{
    /// <summary>配置根节点路径，便于 <c>IConfiguration.GetSection(SectionName)</c> 绑定。</summary>
    public const string SectionName = "PasswordHashing";

    /// <summary>
    /// 迭代次数（作为 PBKDF2 PRF 的轮数），越大越难暴力破解，但也越慢。
    /// <para>建议保持在 <c>100 000</c> 以上；可按场景调大。</para>
    /// </summary>
    public int Iterations { get; set; } = 100_000;

    /// <summary>随机盐大小（字节），建议 ≥ 16。</summary>
    public int SaltSizeBytes { get; set; } = 16;

    /// <summary>派生密钥大小（字节），建议 32（与 SM3 输出一致）。</summary>
    public int HashSizeBytes { get; set; } = 32;
}

/// <summary>
/// 容器注册扩展：便于在 DI 中以 <c>Microsoft.Extensions.Identity</c> 同构方式启用 SM3 密码哈希器。
/// </summary>
public static class Sm3PasswordHasherServiceCollectionExtensions
{
    /// <summary>
    /// 注册 SM3 密码哈希器并（可选）绑定配置。
    /// </summary>
    /// <typeparam name="TUser">用户类型。</typeparam>
    /// <param name="services">服务集合。</param>
    /// <param name="configuration">
    /// 配置根（可选）。提供时绑定 <see cref="Sm3PasswordHasherOptions.SectionName"/> 节点，
    /// 未提供时使用默认值。
    /// </param>
    public static IServiceCollection AddOblalixSm3PasswordHasher<TUser>(
        this IServiceCollection services,
        Microsoft.Extensions.Configuration.IConfiguration? configuration = null)
        where TUser : class
    {
        ArgumentNullException.ThrowIfNull(services);

        if (configuration is not null)
        {
            // Binds the PasswordHashing section; without a configuration, the defaults of the
            // options class apply.
            services.Configure<Sm3PasswordHasherOptions>(
                configuration.GetSection(Sm3PasswordHasherOptions.SectionName));
        }

        // 以 Scoped 生命周期注册密码哈希器
        services.AddScoped<IPasswordHasher<TUser>, Sm3PasswordHasher<TUser>>();

        return services;
    }
}
