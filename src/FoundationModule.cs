/*
 * Registers what the import file reader needs on top of AbpDddApplicationModule: it binds the
 * MediaService configuration section to MediaServiceOptions and adds the HttpClient named by
 * ExcelImportFileReader.HttpClientName.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace Oblalix.Web.Foundation;

[DependsOn(
    typeof(AbpDddApplicationModule)
)]
public class FoundationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // 导入文件读取：媒体服务地址与命名 HttpClient
        context.Services.Configure<MediaServiceOptions>(context.Services.GetConfiguration().GetSection("MediaService"));
        context.Services.AddHttpClient(ExcelImportFileReader.HttpClientName);
    }
}
