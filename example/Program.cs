// 示例：调用方启动基于 FoundationServerModule 的 ABP 应用，演示 SM4 加解密、导出 Excel、动态列导入，
// 配置了 MediaService:BaseUrl 时按 key 从媒体服务读取文件。
// 用法：dotnet run --project example -- <要加密的文本> [媒体文件 key]
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.DependencyInjection;
using Oblalix.Net.Core;
using Oblalix.Web.Foundation;
using Oblalix.Web.Foundation.Server;
using Volo.Abp;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Encryption;

// The first argument is the text to encrypt, and a fixed sample number is used when no argument is
// given.
var text = args.Length > 0 ? args[0] : "13800000000";
// Only arguments from the third on become configuration switches, so the text and media key in
// args[0] and args[1] are never parsed as settings. A switch such as --MediaService:BaseUrl=… is
// what the check further down reads.
using var app = await AbpApplicationFactory.CreateAsync<ExampleModule>(options =>
    options.Configuration.CommandLineArgs = ["--Abp:Telemetry:IsEnabled=false", .. args.Skip(2)]);
await app.InitializeAsync();
var services = app.ServiceProvider;

var encryption = services.GetRequiredService<IStringEncryptionService>();
// Encrypt and Decrypt get no passphrase or salt, so both use the service defaults, and the printed
// line shows whether the round trip gives back the input.
var cipher = encryption.Encrypt(text);
Console.WriteLine($"SM4：{text} -> {cipher} -> {encryption.Decrypt(cipher)}");

var people = new List<Person> { new() { Name = "张三", Phone = "13800000001" }, new() { Name = "李四", Phone = "13800000002" } };
var bytes = await services.GetRequiredService<IAppAssistant>().ListToExcelByte(people);
var file = Path.Combine(Path.GetTempPath(), "example-people.xlsx");
await File.WriteAllBytesAsync(file, bytes);
Console.WriteLine($"已导出：{file}");

// The import reads back the file just written, and its column headers are the same texts as
// Person's Display names.
var result = await services.GetRequiredService<IExcelImportEngine>().ImportDynamicAsync(await File.ReadAllBytesAsync(file), new DynamicImportOptions
{
    DisplayName = "人员",
    Columns = [new() { Key = "name", Header = "姓名", Required = true }, new() { Key = "phone", Header = "电话" }],
    PersistAsync = rows => Task.FromResult(rows.Count)
});
Console.WriteLine(result.ResultsTips);

var configuration = services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
// The media read runs only when there is a second argument and a non-blank base URL; otherwise it
// is skipped without a message.
if (args.Length > 1 && !string.IsNullOrWhiteSpace(configuration["MediaService:BaseUrl"]))
{
    var content = await services.GetRequiredService<IExcelImportFileReader>().ReadAsBytesAsync(args[1]);
    Console.WriteLine($"媒体服务文件 {args[1]}：{content.Length} 字节");
}

await app.ShutdownAsync();

/// <summary>
/// The module has no code of its own and exists only to pull in FoundationServerModule and its
/// dependencies.
/// </summary>
[DependsOn(typeof(FoundationServerModule))]
public class ExampleModule : AbpModule;

public class Person
{
    /// <summary>
    /// The Export orders 1 and 2 put Name before Phone. An Order of 0 would sort last.
    /// </summary>
    [Export(Order = 1)]
    [Display(Name = "姓名")]
    public string Name { get; set; } = string.Empty;

    [Export(Order = 2)]
    [Display(Name = "电话")]
    public string Phone { get; set; } = string.Empty;
}
