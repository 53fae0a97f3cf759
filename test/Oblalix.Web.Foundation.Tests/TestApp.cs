/*
 * Builds an in-memory configuration with ABP telemetry turned off and starts an ABP application
 * rooted at TestModule, so FoundationServerModule and its dependencies are registered as they
 * would be for a caller. The caller owns the returned application and must dispose it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblalix.Web.Foundation.Server;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Oblalix.Web.Foundation.Tests;

/// <summary>
/// 测试模块：像调用方一样依赖 FoundationServerModule。
/// </summary>
[DependsOn(typeof(FoundationServerModule))]
public class TestModule : AbpModule
{
}

/// <summary>
/// 按给定配置启动一个 ABP 应用（遥测关闭）。
/// </summary>
public static class TestApp
{
    public static async Task<IAbpApplicationWithInternalServiceProvider> StartAsync(Dictionary<string, string?>? settings = null)
    {
        // Caller settings are added second, so they override the telemetry default on a matching
        // key; null settings add nothing.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Abp:Telemetry:IsEnabled"] = "false" })
            .AddInMemoryCollection(settings ?? [])
            .Build();
        var app = await AbpApplicationFactory.CreateAsync<TestModule>(options => options.Services.ReplaceConfiguration(configuration));
        await app.InitializeAsync();
        return app;
    }
}
