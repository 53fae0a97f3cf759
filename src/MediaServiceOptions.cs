namespace Oblalix.Web.Foundation;

/// <summary>
/// 媒体服务配置（配置节 MediaService）
/// </summary>
public class MediaServiceOptions
{
    /// <summary>媒体服务的 API 根地址，如 http://localhost:10110</summary>
    public string? BaseUrl { get; set; }

    public string? ResolveApiBaseUrl() => Normalize(BaseUrl);

    /// <summary>
    /// 去掉首尾空白与末尾的 /，空白返回 null。
    /// </summary>
    public static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().TrimEnd('/');
}
