/*
 * Tests IWordHelper.Batchgenerate end to end against a real Word template. Each test points HOME
 * at a fresh temp directory so that the desktop folder resolves inside it. It then writes
 * Desktop/Template/Template.docx and runs the helper through a started ABP application. Finally it
 * reads back the documents written to Desktop/WordBatchOutput.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblalix.Web.Foundation.Tests;

/// <summary>
/// These tests change HOME, which every thread in the process shares, so they must not run
/// alongside other tests in this collection.
/// </summary>
[CollectionDefinition(nameof(WordHelperHomeCollection), DisableParallelization = true)]
public class WordHelperHomeCollection;

[Collection(nameof(WordHelperHomeCollection))]
public sealed class WordHelperTests : IDisposable
{
    public record Survey(string Name, string Code, string TableComment);

    /// <summary>
    /// Saved so Dispose can restore it; it may be null when HOME was unset.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string _tempHome = Directory.CreateTempSubdirectory("wordhelper").FullName;

    public WordHelperTests()
    {
        Environment.SetEnvironmentVariable("HOME", _tempHome);
        // Desktop is created ahead of time, and MakeTemplate builds the Template folder beneath
        // it.
        Directory.CreateDirectory(Path.Combine(_tempHome, "Desktop"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        // The recursive delete removes the template and all generated output.
        Directory.Delete(_tempHome, true);
    }

    /// <summary>
    /// Starts and disposes a separate application for each call, so every call gets its own helper.
    /// </summary>
    private static async Task Generate(params Survey[] items)
    {
        using var app = await TestApp.StartAsync();
        await app.ServiceProvider.GetRequiredService<IWordHelper>().Batchgenerate(items);
    }

    /// <summary>
    /// Each string becomes its own run, which lets a test split a placeholder across runs.
    /// </summary>
    private static Paragraph Para(params string[] runs) => new(runs.Select(t => new Run(new Text(t))));

    private static string MakeTemplate()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var template = Path.Combine(desktop, "Template", "Template.docx");
        Directory.CreateDirectory(Path.GetDirectoryName(template)!);
        using var doc = WordprocessingDocument.Create(template, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        // The second paragraph splits {Code} into the runs '{Co' and 'de}', so the helper must
        // replace text across run boundaries.
        doc.AddMainDocumentPart().Document = new Document(new Body(Para("姓名：{Name}"), Para("编号{Co", "de}号")));
        // Returns the desktop path rather than the template path, because Read resolves output
        // relative to it.
        return desktop;
    }

    private static string[] Read(string desktop, string file)
    {
        using var doc = WordprocessingDocument.Open(Path.Combine(desktop, "WordBatchOutput", file), false);
        return doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Select(p => p.InnerText).ToArray();
    }

    [Fact]
    public async Task Batchgenerate_fills_one_copy_of_the_template_per_item()
    {
        var desktop = MakeTemplate();
        Assert.StartsWith(_tempHome, desktop);

        await Generate(new("张三", "A1", "表/一"), new("李四", "B22", "表二"));

        // Each file name is the 1-based item index plus the table comment, with '/' turned into
        // '_': '表/一' becomes '表_一'.
        Assert.Equal(["姓名：张三", "编号A1号"], Read(desktop, "1_数据摸底调查表_表_一.docx"));
        Assert.Equal(["姓名：李四", "编号B22号"], Read(desktop, "2_数据摸底调查表_表二.docx"));
    }

    [Fact]
    public async Task Batchgenerate_concurrent_calls_write_whole_files()
    {
        var desktop = MakeTemplate();
        using var app = await TestApp.StartAsync();
        var helper = app.ServiceProvider.GetRequiredService<IWordHelper>();

        // Four long-running tasks share one helper, and each submits 30 items with the same file
        // names, so they overwrite each other's output.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(n => Task.Factory.StartNew(() =>
            helper.Batchgenerate(Enumerable.Range(0, 30).Select(i => new Survey("用户" + n, n + "-" + i, "表" + i))),
            TaskCreationOptions.LongRunning).Unwrap()));

        // 各次调用依次执行：每份文件都完整，且都来自最后执行的那次调用
        var n = Read(desktop, "1_数据摸底调查表_表0.docx")[1][2];
        // n is the character at index 2 of the second paragraph, which is the caller number:
        // '编号3-0号' gives '3'. Every file must then match that same caller.
        for (var i = 0; i < 30; i++)
            Assert.Equal(["姓名：用户" + n, $"编号{n}-{i}号"], Read(desktop, $"{i + 1}_数据摸底调查表_表{i}.docx"));
    }

    /// <summary>
    /// MakeTemplate is not called, so Template.docx is absent and an IOException or a subtype must
    /// propagate.
    /// </summary>
    [Fact]
    public async Task Batchgenerate_without_a_template_throws() =>
        await Assert.ThrowsAnyAsync<IOException>(() => Generate(new Survey("张三", "A1", "表")));
}
