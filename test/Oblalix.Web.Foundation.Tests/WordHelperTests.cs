using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblalix.Web.Foundation.Tests;

[CollectionDefinition(nameof(WordHelperHomeCollection), DisableParallelization = true)]
public class WordHelperHomeCollection;

[Collection(nameof(WordHelperHomeCollection))]
public sealed class WordHelperTests : IDisposable
{
    public record Survey(string Name, string Code, string TableComment);

    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string _tempHome = Directory.CreateTempSubdirectory("wordhelper").FullName;

    public WordHelperTests()
    {
        Environment.SetEnvironmentVariable("HOME", _tempHome);
        Directory.CreateDirectory(Path.Combine(_tempHome, "Desktop"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Directory.Delete(_tempHome, true);
    }

    private static async Task Generate(params Survey[] items)
    {
        using var app = await TestApp.StartAsync();
        await app.ServiceProvider.GetRequiredService<IWordHelper>().Batchgenerate(items);
    }

    private static Paragraph Para(params string[] runs) => new(runs.Select(t => new Run(new Text(t))));

    [Fact]
    public async Task Batchgenerate_fills_one_copy_of_the_template_per_item()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Assert.StartsWith(_tempHome, desktop);
        var template = Path.Combine(desktop, "Template", "Template.docx");
        Directory.CreateDirectory(Path.GetDirectoryName(template)!);
        using (var doc = WordprocessingDocument.Create(template, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(Para("姓名：{Name}"), Para("编号{Co", "de}号")));
        }

        await Generate(new("张三", "A1", "表/一"), new("李四", "B22", "表二"));

        string[] Read(string file)
        {
            using var doc = WordprocessingDocument.Open(Path.Combine(desktop, "WordBatchOutput", file), false);
            return doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Select(p => p.InnerText).ToArray();
        }
        Assert.Equal(["姓名：张三", "编号A1号"], Read("1_数据摸底调查表_表_一.docx"));
        Assert.Equal(["姓名：李四", "编号B22号"], Read("2_数据摸底调查表_表二.docx"));
    }

    [Fact]
    public async Task Batchgenerate_without_a_template_throws() =>
        await Assert.ThrowsAnyAsync<IOException>(() => Generate(new Survey("张三", "A1", "表")));
}
