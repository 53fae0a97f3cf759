/*
 * Exercises the Excel import pipeline end to end against a started test application. Workbooks are
 * built in memory with ClosedXML and passed to IExcelImportEngine through typed or dynamic
 * options. The tests then check the resulting tips, error lists, persisted rows and the returned
 * error workbook. Callbacks in the options record what the engine hands them, which shows the
 * order of parsing, row validation, batch validation and persistence. The same helpers also cover
 * the JingExcelHelper row mapper, the MyExcelHelper error-column writer and ExcelThemeNormalizer.
 * Row numbers given to callbacks and sinks are 1-based sheet rows, so the first data row under the
 * header is row 2.
 */
using System.ComponentModel.DataAnnotations;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using Microsoft.Extensions.DependencyInjection;
using NPOI.XSSF.UserModel;
using Oblalix.Net.Core;
using Volo.Abp;
using Volo.Abp.Uow;

namespace Oblalix.Web.Foundation.Tests;

public class ExcelImportTests
{
    /// <summary>
    /// Typed row model: Name is required, Age must lie in 0 to 150, and ErrorReason is where the
    /// engine writes the joined messages of a failed row.
    /// </summary>
    public class PersonRow : IExcelImportRow
    {
        [Export(Order = 1), Display(Name = "姓名"), Required(ErrorMessage = "姓名必填")]
        public string? Name { get; set; }

        [Display(Name = "年龄"), Range(0, 150, ErrorMessage = "年龄超出范围")]
        public int? Age { get; set; }

        public string? ErrorReason { get; set; }
    }

    /// <summary>
    /// Plain model for JingExcelHelper: Name is matched through its Display name and the other
    /// properties through their property names, as the mapping test shows.
    /// </summary>
    public class Item
    {
        [Display(Name = "名称")]
        public string? Name { get; set; }

        public int? Count { get; set; }

        public double Price { get; set; }

        public DateTime? Date { get; set; }
    }

    /// <summary>
    /// Keeps every progress report in call order; Report runs inline rather than being posted
    /// elsewhere as with Progress&lt;T&gt;, so assertions can read the list as soon as the import
    /// returns.
    /// </summary>
    private sealed class Recorder<T> : List<T>, IProgress<T>
    {
        public void Report(T value) => Add(value);
    }

    /// <summary>
    /// rows[r][c] goes to cell (r+1, c+1), and null entries leave the cell untouched rather than
    /// writing an empty string, which is how the tests get truly blank cells.
    /// </summary>
    private static byte[] Xlsx(params object?[][] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("S");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                if (rows[r][c] != null) sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Reads the first sheet as displayed text over the used rectangle, so blank cells inside it
    /// come back as "" and numbers in their formatted form, e.g. 200 becomes "200".
    /// </summary>
    private static string[][] Read(byte[] bytes)
    {
        using var workbook = new XLWorkbook(new MemoryStream(bytes));
        var sheet = workbook.Worksheet(1);
        var lastColumn = sheet.LastColumnUsed()!.ColumnNumber();
        return Enumerable.Range(1, sheet.LastRowUsed()!.RowNumber())
            .Select(r => Enumerable.Range(1, lastColumn).Select(c => sheet.Cell(r, c).GetFormattedString()).ToArray())
            .ToArray();
    }

    /// <summary>
    /// Starts a fresh test app per call and disposes it after the import, so no container state
    /// carries over between imports.
    /// </summary>
    private static async Task<ImportResult> Import<T>(ExcelImportOptions<T> options, byte[] bytes) where T : class, IExcelImportRow, new()
    {
        using var app = await TestApp.StartAsync();
        return await app.ServiceProvider.GetRequiredService<IExcelImportEngine>().ImportAsync(bytes, options);
    }

    [Fact]
    public async Task ImportAsync_skips_example_rows_and_persists_data_rows()
    {
        var persisted = new List<PersonRow>();
        var progress = new Recorder<ExcelImportProgress>();
        // The row starting with 示例： counts as an example row and never reaches PersistAsync; the
        // number in the tips is what PersistAsync returns, 2 here.
        var result = await Import(new ExcelImportOptions<PersonRow>
        {
            DisplayName = "人员",
            Progress = progress,
            PersistAsync = rows => { persisted.AddRange(rows); return Task.FromResult(rows.Count); }
        }, Xlsx(["姓名", "年龄"], ["示例：张三", 18], ["李四", 20], ["王五", 30]));

        Assert.True(result.IsSuccessful);
        Assert.Equal("人员导入成功：新增 2 条", result.ResultsTips);
        Assert.Equal(["李四:20", "王五:30"], persisted.Select(x => $"{x.Name}:{x.Age}"));
        // Distinct keeps first-seen order, so this checks the stage sequence while still allowing
        // several reports per stage.
        Assert.Equal([ExcelImportStage.Parsing, ExcelImportStage.Validating, ExcelImportStage.Persisting, ExcelImportStage.Finished],
            progress.Select(x => x.Stage).Distinct());
    }

    [Theory]
    [InlineData(ValidationFailurePolicy.RejectAll)]
    [InlineData(ValidationFailurePolicy.ImportValidRows)]
    public async Task ImportAsync_reports_attribute_row_and_batch_failures(ValidationFailurePolicy policy)
    {
        var seen = new List<PersonRow>();
        var batchSeen = new List<string>();
        var persisted = new List<PersonRow>();
        var sink = new List<ExcelImportRowError>();
        // Data rows are sheet rows 2 to 6. Row 2 lacks the required name, row 3 breaks the age
        // range and gets a row error, and row 4 gets only a row error. Row 5 gets a batch error
        // and row 6 is clean. Both callbacks return each message twice, to show that duplicates
        // are collapsed.
        var result = await Import(new ExcelImportOptions<PersonRow>
        {
            DisplayName = "人员",
            ValidationFailurePolicy = policy,
            ErrorSink = sink,
            ValidateRowAsync = (row, rowNo) =>
            {
                seen.Add(row);
                return Task.FromResult<IEnumerable<string>?>(row.Name is "A" or "B" ? [row.Name + "重复", row.Name + "重复"] : null);
            },
            ValidateBatchAsync = (rows, rowNos) =>
            {
                // Only rows 5 and 6 arrive here, so batch validation sees just the rows that
                // passed attribute and row checks, paired with their sheet row numbers.
                batchSeen.AddRange(rows.Zip(rowNos, (r, n) => $"{n}:{r.Name}"));
                return Task.FromResult<IEnumerable<ExcelImportRowError>?>([new(5, "C已存在"), new(5, "C已存在")]);
            },
            PersistAsync = rows => { persisted.AddRange(rows); return Task.FromResult(rows.Count); }
        }, Xlsx(["姓名", "年龄"], [null, 20], ["A", 200], ["B", 10], ["C", 10], ["D", 10]));

        // Attribute and row messages for one row are joined with '；', attribute messages first,
        // and each duplicate appears once.
        string[] messages = ["姓名必填", "年龄超出范围；A重复", "B重复", "C已存在"];
        Assert.Equal(["5:C", "6:D"], batchSeen);
        Assert.Equal(4, result.TotalErrorCount);
        Assert.Equal(messages.Select((m, i) => new ExcelImportRowError(i + 2, m)), sink);
        // ValidateRowAsync runs for all five rows, including row 2 that already failed its
        // attribute check. ErrorReason receives batch errors too, as row 5 shows, and stays null
        // for the clean row.
        Assert.Equal([.. messages, null], seen.Select(x => x.ErrorReason));
        // The error workbook holds the header plus only the failed rows, with an error-reason
        // column appended; it is produced under both policies.
        Assert.Equal([["姓名", "年龄", "错误原因"], ["", "20", messages[0]], ["A", "200", messages[1]], ["B", "10", messages[2]], ["C", "10", messages[3]]],
            Read(result.FileByte!));
        // RejectAll persists nothing once any row fails, while ImportValidRows persists the clean
        // rows and still reports the failures.
        if (policy == ValidationFailurePolicy.RejectAll)
        {
            Assert.False(result.IsSuccessful);
            Assert.Empty(persisted);
        }
        else
        {
            Assert.True(result.IsSuccessful);
            Assert.Equal("D", Assert.Single(persisted).Name);
            Assert.StartsWith("人员导入完成：成功 1 条，失败 4 条", result.ResultsTips);
        }
    }

    [Fact]
    public async Task ImportAsync_persists_each_batch_in_a_new_unit_of_work()
    {
        // The app is started here, rather than through Import, so the test can read
        // IUnitOfWorkManager from the same container the engine uses.
        using var app = await TestApp.StartAsync();
        var uowManager = app.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
        var batches = new List<(int Count, IUnitOfWork? Uow)>();
        var result = await app.ServiceProvider.GetRequiredService<IExcelImportEngine>().ImportAsync(
            Xlsx(["姓名"], ["a"], ["b"], ["c"], ["d"], ["e"]),
            new ExcelImportOptions<PersonRow>
            {
                PersistBatchSize = 2,
                PersistAsync = rows => { batches.Add((rows.Count, uowManager.Current)); return Task.FromResult(rows.Count * 10); }
            });

        Assert.Equal("导入成功：新增 50 条", result.ResultsTips);
        // Five rows at batch size 2 split into 2, 2 and 1. Three distinct, completed units of work
        // and no ambient one afterwards show that each batch runs in its own unit, completed
        // before the next.
        Assert.Equal([2, 2, 1], batches.Select(x => x.Count));
        Assert.Equal(3, batches.Select(x => x.Uow).Distinct().Count());
        Assert.All(batches, x => Assert.True(x.Uow!.IsCompleted));
        Assert.Null(uowManager.Current);
    }

    [Theory]
    [InlineData("empty", "导入文件内容为空")]
    [InlineData("no-persist", "ExcelImportOptions.PersistAsync")]
    [InlineData("examples-only", "已自动跳过 2 行")]
    [InlineData("cancelled", "")]
    public async Task ImportAsync_rejects_bad_input(string kind, string message)
    {
        // A token created already cancelled gives OperationCanceledException, and the empty
        // expected message always matches.
        var options = new ExcelImportOptions<PersonRow>
        {
            PersistAsync = kind == "no-persist" ? null : rows => Task.FromResult(rows.Count),
            CancellationToken = new CancellationToken(kind == "cancelled")
        };
        // In the examples-only case both data rows carry the example prefix, so nothing is left to
        // import and the message names the two skipped rows.
        var bytes = kind == "empty" ? [] : Xlsx(["姓名"], ["示例：甲"], [kind == "examples-only" ? "示例：乙" : "乙"]);

        var ex = await Assert.ThrowsAnyAsync<Exception>(() => Import(options, bytes));

        // Exact types are compared, so a subclass such as TaskCanceledException would not pass.
        Assert.Equal(kind switch
        {
            "no-persist" => typeof(AbpException),
            "cancelled" => typeof(OperationCanceledException),
            _ => typeof(UserFriendlyException)
        }, ex.GetType());
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public async Task ImportDynamicAsync_matches_headers_and_checks_required_columns()
    {
        var headers = new List<string>();
        var unknown = new List<string>();
        var sink = new List<ExcelImportRowError>();
        var seen = new List<ExcelDynamicRow>();
        var persisted = new List<ExcelDynamicRow>();
        using var app = await TestApp.StartAsync();
        // Headers match after trimming and regardless of case ("PHONE " to Phone), and aliases are
        // trimmed as well, so " 名字 " matches 名字. The mail column is required but absent from the
        // sheet, and no row reports it missing.
        var result = await app.ServiceProvider.GetRequiredService<IExcelImportEngine>().ImportDynamicAsync(
            Xlsx(["名字", "PHONE ", "其他"], ["  张三 ", "138", null], ["李四", "  ", null], ["跳过", "1", null], [null, null, "x"], ["王五", "139", null]),
            new DynamicImportOptions
            {
                DisplayName = "联系人",
                Columns =
                [
                    new() { Key = "name", Header = "姓名", Aliases = ["", " 名字 "], Required = true },
                    new() { Key = "phone", Header = "Phone", Required = true },
                    new() { Key = "mail", Header = "邮箱", Required = true }
                ],
                ValidationFailurePolicy = ValidationFailurePolicy.ImportValidRows,
                ValidateHeadersAsync = h => { headers.AddRange(h); return Task.CompletedTask; },
                UnknownHeaders = unknown,
                ShouldSkipRow = row => row.Values["name"] == "跳过",
                ValidateRowAsync = row => { seen.Add(row); return Task.FromResult<IEnumerable<string>?>(null); },
                ErrorSink = sink,
                PersistAsync = rows => { persisted.AddRange(rows); return Task.FromResult(rows.Count); }
            });

        // ValidateHeadersAsync receives the trimmed header texts; headers that match no column go
        // to UnknownHeaders.
        Assert.Equal(["名字", "PHONE", "其他"], headers);
        Assert.Equal(["其他"], unknown);
        // Cell values are trimmed and whitespace-only cells become null. Row 5 has a value only in
        // the unknown column, yet it is still processed and fails both required checks, which name
        // the columns by Header joined with '、'.
        Assert.Equal(["2:张三:138", "3:李四:", "5::", "6:王五:139"],
            seen.Select(r => $"{r.RowNo}:{r.Values["name"]}:{r.Values["phone"]}"));
        // Values has keys only for columns found in the sheet, so mail never appears.
        Assert.All(seen, r => Assert.Equal(["name", "phone"], r.Values.Keys));
        Assert.Null(seen[1].Values["phone"]);
        Assert.Equal([new(3, "缺少必填：Phone"), new(5, "缺少必填：姓名、Phone")], sink);
        Assert.Equal([2, 6], persisted.Select(r => r.RowNo));
        Assert.True(result.IsSuccessful);
        Assert.StartsWith("联系人导入完成：成功 2 条，失败 2 条", result.ResultsTips);
        // Failed rows are copied as uploaded, untrimmed and with the unknown column, and the
        // reason is appended after them.
        Assert.Equal([["名字", "PHONE ", "其他", "错误原因"], ["李四", "  ", "", sink[0].Message], ["", "", "x", sink[1].Message]],
            Read(result.FileByte!));
    }

    [Fact]
    public void JingExcelHelper_maps_rows_by_display_or_property_name()
    {
        // The 无关 column and the numeric header match no property and are ignored. Row 3 has only a
        // whitespace name and is dropped as blank, while row 4 keeps its empty cells as null or
        // default values.
        var bytes = Xlsx(["名称", "Count", "Price", "无关", 2024, "Date"], ["a", 1, 2, "z", 1, new DateTime(2024, 1, 2)], ["  ", null, null, null], ["b", null, 3, null]);

        var items = JingExcelHelper<Item>.Instance.GetItemsWithRowNo(bytes);

        // RowNo is the sheet row, so the dropped row leaves a gap between 2 and 4.
        Assert.Equal(["2:a:1:2:2024-01-02", "4:b::3:"], items.Select(x => $"{x.RowNo}:{x.Item.Name}:{x.Item.Count}:{x.Item.Price}:{x.Item.Date:yyyy-MM-dd}"));
        Assert.Equal(["a", "b"], JingExcelHelper<Item>.Instance.GetItems(bytes).Select(x => x.Name));
    }

    [Fact]
    public void JingExcelHelper_rejects_bad_cells_and_empty_bytes()
    {
        // The non-numeric Count in sheet row 3 fails the whole read; the indexes in the message
        // are zero-based, so row 2 and column 1 name that cell.
        var ex = Assert.Throws<UserFriendlyException>(() => JingExcelHelper<Item>.Instance.GetItems(Xlsx(["名称", "Count"], ["a", 1], ["b", "x"])));
        Assert.Contains("行索引: 2, 列索引: 1", ex.Message);
        // Empty bytes give ArgumentException, not the user-facing exception.
        Assert.Throws<ArgumentException>(() => JingExcelHelper<Item>.Instance.GetItems([]));
    }

    [Fact]
    public void MyExcelHelper_writes_error_reasons()
    {
        // A message list is matched to data rows in order from the row under the header, leaving
        // later rows blank. A dictionary is keyed by sheet row number, and the failed-rows-only
        // variant keeps the header and just the keyed rows.
        var bytes = Xlsx(["名称"], ["r2"], ["r3"], ["r4"], ["r5"], ["r6"]);
        string[] header = ["名称", "错误原因"];

        Assert.Equal([header, ["r2", "e2"], ["r3", "e3"], ["r4", ""], ["r5", ""], ["r6", ""]],
            Read(MyExcelHelper.Instance.AddErrorMessage(bytes, ["e2", "e3"])));
        Assert.Equal([header, ["r2", ""], ["r3", ""], ["r4", "e4"], ["r5", ""], ["r6", ""]],
            Read(MyExcelHelper.Instance.AddErrorMessage(bytes, new Dictionary<int, string> { [4] = "e4" })));
        Assert.Equal([header, ["r3", "e3"], ["r5", "e5"]],
            Read(MyExcelHelper.Instance.AddErrorMessageForFailedRowsOnly(bytes, new Dictionary<int, string> { [3] = "e3", [5] = "e5" })));
    }

    [Theory]
    [InlineData(0, "错误提示不能为空!")]
    [InlineData(1, "导入原数据不能为空!")]
    [InlineData(2, "错误提示不能为空!")]
    [InlineData(3, "Excel表头行(headRowIndex=3)不存在。")]
    [InlineData(4, "导入原数据不能为空!")]
    [InlineData(5, "错误提示不能为空!")]
    [InlineData(6, "Excel表头行(headRowIndex=3)不存在。")]
    public void MyExcelHelper_rejects_missing_input(int kind, string message)
    {
        var bytes = Xlsx(["名称"], ["r2"]);
        var errors = new Dictionary<int, string> { [2] = "e" };
        var helper = MyExcelHelper.Instance;
        // Null arguments are checked before the header row is looked up; headRowIndex 3 points
        // past this two-row sheet, and the message repeats the index as given.
        Action call = kind switch
        {
            0 => () => helper.AddErrorMessage(bytes, (IEnumerable<string>)null!),
            1 => () => helper.AddErrorMessage(null!, errors),
            2 => () => helper.AddErrorMessage(bytes, (IReadOnlyDictionary<int, string>)null!),
            3 => () => helper.AddErrorMessage(bytes, errors, 3),
            4 => () => helper.AddErrorMessageForFailedRowsOnly(null!, errors),
            5 => () => helper.AddErrorMessageForFailedRowsOnly(bytes, null!),
            _ => () => helper.AddErrorMessageForFailedRowsOnly(bytes, errors, 3)
        };
        Assert.Equal(message, Assert.Throws<UserFriendlyException>(call).Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ThemeNormalizer_drops_only_an_invalid_theme(bool valid)
    {
        byte[] input;
        if (valid)
        {
            input = Xlsx(["a"]);
        }
        else
        {
            // The invalid case writes a workbook with NPOI, then adds a theme part whose
            // themeElements is empty.
            var npoi = new XSSFWorkbook();
            npoi.CreateSheet("S").CreateRow(0).CreateCell(0).SetCellValue("a");
            using var npoiStream = new MemoryStream();
            // leaveOpen keeps npoiStream readable for ToArray after NPOI has written it.
            npoi.Write(npoiStream, leaveOpen: true);
            // The bytes are copied into a growable stream so the package can be opened for editing
            // and saved back into it.
            using var stream = new MemoryStream();
            stream.Write(npoiStream.ToArray());
            // The document must be disposed before stream.ToArray so the added part is saved; the
            // inner writer is disposed first, flushing the theme XML into the part.
            using (var document = SpreadsheetDocument.Open(stream, isEditable: true))
            {
                using var writer = new StreamWriter(document.WorkbookPart!.AddNewPart<ThemePart>().GetStream(FileMode.Create));
                writer.Write("<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Bad\"><a:themeElements/></a:theme>");
            }
            input = stream.ToArray();
        }

        // Expected results: the theme is kept only when valid, and the package has no validation
        // errors. A second pass must give identical bytes, and the content must stay readable by
        // both NPOI and ClosedXML.
        var output = ExcelThemeNormalizer.Normalize(input);

        using (var document = SpreadsheetDocument.Open(new MemoryStream(output), false))
        {
            var theme = document.WorkbookPart!.ThemePart;
            Assert.Equal(valid, theme != null);
            Assert.Empty(new OpenXmlValidator().Validate(document));
        }
        Assert.Equal(output, ExcelThemeNormalizer.Normalize(output));
        Assert.Equal("a", new XSSFWorkbook(new MemoryStream(output)).GetSheetAt(0).GetRow(0).GetCell(0).StringCellValue);
        Assert.Equal([["a"]], Read(output));
    }
}
