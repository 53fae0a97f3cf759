/*
 * Fetches the bytes of an uploaded import file from a media service over HTTP, given only its file
 * key. ReadAsBytesAsync checks the key and resolves the API root through ResolveApiBaseUrl. It
 * then issues a GET with the key as one escaped path segment. Bad keys, a missing root,
 * non-success statuses and empty bodies each become a UserFriendlyException.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Oblalix.Web.Foundation;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace Oblalix.Web.Foundation;

/// <summary>
/// 用户通用导入（Dry-run + Confirm）所需的 Excel 文件读取实现。
///
/// <para>前端先把 Excel 上传到媒体服务拿到一个 <c>file_key</c>，
/// 然后导入接口只拿到这个 <c>file_key</c>。所以这里不读本地文件路径，
/// 而是按文件 key 通过媒体服务 HTTP API 把文件内容取回来。</para>
///
/// <para>媒体服务文件获取接口暴露在 <c>{publicApiBase}/file/get/{key}</c>。
/// “未配置地址”与 HTTP 读取失败按区分后的提示文案返回。</para>
/// </summary>
public class ExcelImportFileReader : IExcelImportFileReader, ITransientDependency
{
    /// <summary>媒体 HttpClient 命名。</summary>
    public const string HttpClientName = "MediaServiceFile";

    protected IHttpClientFactory HttpClientFactory { get; }
    protected IOptions<MediaServiceOptions> Options { get; }
    protected IConfiguration Configuration { get; }

    public ExcelImportFileReader(
        IHttpClientFactory httpClientFactory,
        IOptions<MediaServiceOptions> options,
        IConfiguration configuration)
    {
        HttpClientFactory = httpClientFactory;
        Options = options;
        Configuration = configuration;
    }

    public virtual async Task<byte[]> ReadAsBytesAsync(string key, CancellationToken cancellationToken = default)
    {
        // Blank keys, and keys that are only a dot segment, are rejected before any HTTP request is made.
        if (string.IsNullOrWhiteSpace(key) || key.Trim().TrimStart('/') is "." or "..")
        {
            // A key that trims to "." or ".." is refused here because EscapeDataString leaves dots
            // alone, so URI parsing would treat it as a dot segment and shift the path; for
            // example, " /.. " trims to "..".
            throw new UserFriendlyException("导入文件不存在，请重新上传");
        }

        var apiBaseUrl = ResolveApiBaseUrl();

        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            throw new UserFriendlyException(
                "未配置媒体服务地址，无法读取导入文件：请在宿主 appsettings 的 MediaService:BaseUrl 中配置" +
                "（如 https://api.media.example/api/media-service 或 http://localhost:10110）");
        }

        // key 作为一个路径段转义，不能改变请求路径或带出查询串
        var requestUrl = apiBaseUrl.TrimEnd('/') + "/file/get/" + Uri.EscapeDataString(key.Trim().TrimStart('/'));

        // Using the named client means any handlers or timeouts registered under HttpClientName
        // apply to this request.
        var client = HttpClientFactory.CreateClient(HttpClientName);
        using var response = await client.GetAsync(requestUrl, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The numeric status is included, for example 404 for an unknown key.
            throw new UserFriendlyException(
                $"读取导入文件失败（HTTP {(int)response.StatusCode}），请重新上传后再试");
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // A success status with a zero-length body is still reported as an error.
        if (bytes.Length == 0)
        {
            throw new UserFriendlyException("导入文件内容为空，请重新上传");
        }

        return bytes;
    }

    /// <summary>
    /// 解析媒体服务的公共 API 根地址。
    /// 优先使用媒体服务选项解析出的地址，否则回退到 RemoteServices:MediaService:BaseUrl 配置。
    /// </summary>
    protected virtual string? ResolveApiBaseUrl()
    {
        // The ?? falls back only when the options return null; an empty string from options skips
        // the fallback and is then rejected by the blank check in ReadAsBytesAsync.
        return Options.Value.ResolveApiBaseUrl()
            ?? MediaServiceOptions.Normalize(Configuration["RemoteServices:MediaService:BaseUrl"]);
    }
}
