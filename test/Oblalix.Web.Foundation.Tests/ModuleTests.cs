/*
 * Starts the module and checks that SM4 replaces the default string encryption, that the helper
 * services resolve, and that startup wires the static EncryptionConverter delegates to a
 * v1-prefixed round trip.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblalix.Web.Foundation.Security;
using Volo.Abp.Security.Encryption;

namespace Oblalix.Web.Foundation.Tests;

public class ModuleTests
{
    [Fact]
    public async Task Module_starts_with_sm4_and_all_services()
    {
        using var app = await TestApp.StartAsync();
        var services = app.ServiceProvider;

        Assert.IsType<Sm4StringEncryptionService>(services.GetRequiredService<IStringEncryptionService>());
        Assert.NotNull(services.GetRequiredService<IAppAssistant>());
        Assert.NotNull(services.GetRequiredService<IExcelImportEngine>());
        Assert.NotNull(services.GetRequiredService<IExcelImportFileReader>());
        Assert.NotNull(services.GetRequiredService<IWordHelper>());

        // These static delegates are expected to be set by module startup, so they are used only
        // after StartAsync.
        var cipher = EncryptionConverter.EncryptFunc!("13800000000");
        Assert.StartsWith("v1:", cipher);
        Assert.Equal("13800000000", EncryptionConverter.DecryptFunc!(cipher));
    }
}
