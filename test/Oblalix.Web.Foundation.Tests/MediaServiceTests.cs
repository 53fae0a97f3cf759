/*
 * Runs IExcelImportFileReader against a small HTTP server on loopback, configured through either
 * media-service base-URL setting. It checks that a file key becomes a download, and that blank
 * keys, missing configuration, 404 responses and empty bodies fail with user-facing messages. Each
 * test instance gets its own listener on a free port, started in the constructor and closed in
 * Dispose.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace Oblalix.Web.Foundation.Tests;

public class MediaServiceTests : IDisposable
{
    private static readonly byte[] Content = [1, 2, 3];
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl;

    public MediaServiceTests()
    {
        // Binding to port 0 lets the OS choose a free port, which is released and then used for
        // the HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(_baseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>回环上的媒体服务：/file/get/a.xlsx 与 /file/get/a#1.xlsx 有内容，/file/get/empty 为空，其余 404。</summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // The path is unescaped before matching, so a key containing # reaches its file only
            // if the reader escaped it in the URL.
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            var body = path is "/file/get/a.xlsx" or "/file/get/a#1.xlsx" ? Content : path == "/file/get/empty" ? [] : null;
            context.Response.StatusCode = body == null ? 404 : 200;
            await context.Response.OutputStream.WriteAsync(body ?? []);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// The "default" value means the local server with a trailing slash; any other value, including
    /// null or blank, is stored under settingKey as given.
    /// </summary>
    private async Task<byte[]> ReadAsync(string key, string settingKey = "MediaService:BaseUrl", string? baseUrl = "default")
    {
        using var app = await TestApp.StartAsync(new() { [settingKey] = baseUrl == "default" ? _baseUrl + "/" : baseUrl });
        return await app.ServiceProvider.GetRequiredService<IExcelImportFileReader>().ReadAsBytesAsync(key);
    }

    [Fact]
    public async Task Reads_file_by_key_from_media_service()
    {
        Assert.Equal(Content, await ReadAsync("a.xlsx"));
        Assert.Equal(Content, await ReadAsync("a.xlsx", "RemoteServices:MediaService:BaseUrl"));
        // The # in this key would start a URL fragment if sent unescaped.
        Assert.Equal(Content, await ReadAsync("a#1.xlsx"));
    }

    [Theory]
    [InlineData(" ", null, "导入文件不存在，请重新上传")]
    [InlineData("a.xlsx", " ", "未配置媒体服务地址")]
    [InlineData("missing.xlsx", "default", "读取导入文件失败（HTTP 404）")]
    [InlineData("empty", "default", "导入文件内容为空，请重新上传")]
    public async Task Read_failures_give_their_messages(string key, string? baseUrl, string message)
    {
        // The blank key fails even with no base URL configured, so the key is checked before the
        // address.
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => ReadAsync(key, baseUrl: baseUrl));
        Assert.StartsWith(message, ex.Message);
    }
}
