/*
 * ABP module, loaded after FoundationModule, that replaces the registered IStringEncryptionService
 * with the SM4 service as a singleton. Once the application starts, it points
 * EncryptionConverter's static encrypt and decrypt delegates at that resolved service. The
 * delegates pass null or empty text through without calling the service.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Oblalix.Net.Security;
using Oblalix.Web.Foundation.Security;
using Volo.Abp;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Encryption;

namespace Oblalix.Web.Foundation.Server;

[DependsOn(
    typeof(FoundationModule)
)]
public class FoundationServerModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // 替换 ABP 默认的 AES 字符串加解密服务为 SM4 实现。
        context.Services.Replace(
            ServiceDescriptor.Singleton<IStringEncryptionService, Sm4StringEncryptionService>());
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        //获取加密服务，设置加密工具
        var encryptionService = context.ServiceProvider.GetRequiredService<IStringEncryptionService>();
        EncryptionConverter.EncryptFunc = s => string.IsNullOrEmpty(s) ? s : encryptionService.Encrypt(s);
        EncryptionConverter.DecryptFunc = s => string.IsNullOrEmpty(s) ? s : encryptionService.Decrypt(s)!;
    }
}
