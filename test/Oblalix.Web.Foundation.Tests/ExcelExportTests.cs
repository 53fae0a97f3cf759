/*
 * Tests the Excel helpers end to end by writing workbooks in memory or into a temp directory and
 * reading them back with ClosedXML or NPOI. Attribute-driven list and template exports go through
 * IAppAssistant. XmlExcelHelper is called directly for DataTable conversion, import-template
 * generation, sheet-name cleanup and header-based reading. FillDataToExcelHelper fills styled
 * templates row by row. ExportRow, ImportRow, ReadDto and FillRow declare the attributes and
 * members each helper reads. Each test instance gets its own temp directory, which Dispose deletes
 * with its contents.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Oblalix.Net.Core;
using Oblalix.Web.Foundation.HelperJing;
using Volo.Abp;
using Fill = Oblalix.Web.Foundation.HelperJing.FillDataToExcelHelper.SheetFillDataInfo;

namespace Oblalix.Web.Foundation.Tests;

public class ExcelExportTests : IDisposable
{
    /// <summary>
    /// Columns follow Order, with unordered ones last. Headers come from Display names, falling
    /// back to the property name. Hidden has no Export attribute and is never written. A given
    /// export number keeps only columns listing it in ExportNumbers. FeatureNumbers ties Birth to
    /// feature 7, which must not be switched off.
    /// </summary>
    public class ExportRow
    {
        [Export(Order = 2, ExportNumbers = [1]), Display(Name = "姓名")] public string Name { get; set; } = "";
        [Export(ExportNumbers = [1]), Display(Name = "备注")] public string? Note { get; set; }
        [Export(Order = 1), Display(Name = "启用")] public bool On { get; set; }
        [Export(Order = 3, FeatureNumbers = [7]), Display(Name = "生日")] public DateOnly Birth { get; set; }
        [Export(Order = 4)] public DateTime At { get; set; }
        public int Hidden { get; set; }
    }

    public enum Kind { Alpha, Beta }

    public class ReadDto
    {
        public Guid Id { get; set; }
        public Guid? Ref { get; set; }
        public Kind Kind { get; set; }
        public int Age { get; set; }
        public int? Count { get; set; }
        public decimal Score { get; set; }
        public string? Name { get; set; }
        public Kind? Maybe { get; set; }
    }

    /// <summary>
    /// Builds option texts long enough that the template test expects them on the hidden options
    /// sheet rather than inline.
    /// </summary>
    private const string L = "选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项选项";

    /// <summary>
    /// Import attributes drive the template. Order sets column order, with unordered ones last.
    /// Required turns the header red, and IsLookup shades it. AllowedValues becomes a list
    /// validation, and AllowBlank sets IgnoreBlanks. InputTitle and InputMessage become a prompt.
    /// AllowImport false, or no Import attribute at all, leaves the property out.
    /// </summary>
    public class ImportRow
    {
        [Import(IsLookup = true, AllowedValues = ["a,b", "c"])] public string? Tag { get; set; }
        [Import(Order = 2), Required, Display(Name = "姓名")] public string? Name { get; set; }
        [Import(Order = 1, IsLookup = true, AllowedValues = ["男", "女"], AllowBlank = true), Display(Name = "性别")] public string? Sex { get; set; }
        [Import(Order = 3, InputTitle = "提示", InputMessage = "填数字")] public int Age { get; set; }
        [Import(Order = 4, AllowedValues = [L + "1", L + "2", L + "3"])] public string? Long { get; set; }
        [Import(AllowImport = false)] public string? Skip { get; set; }
        public string? Plain { get; set; }
    }

    public class FillRow
    {
        [Display(Name = "姓名")] public string Name { get; set; } = "";
        [Display(Name = "年龄")] public int Age { get; set; }
        public string Other { get; set; } = "x";
    }

    /// <summary>
    /// xUnit creates a new instance per test, so each test writes into its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("xlx").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The first row's "--" note is expected to export as an empty cell. The second row's On false
    /// exports as 否.
    /// </summary>
    private static readonly ExportRow[] Rows =
    [
        new() { Name = "张三", Note = "--", On = true, Birth = new DateOnly(2024, 1, 2), At = new DateTime(2024, 1, 2, 3, 4, 5) },
        new() { Name = "李四", Note = "x", Birth = new DateOnly(2023, 12, 31), At = new DateTime(2023, 12, 31) }
    ];

    private static XLWorkbook Open(byte[] bytes) => new(new MemoryStream(bytes));

    /// <summary>
    /// Disposes the workbook after saving, so it must not be used once the bytes are returned.
    /// </summary>
    private static byte[] Save(XLWorkbook wb)
    {
        using var s = new MemoryStream();
        wb.SaveAs(s);
        wb.Dispose();
        return s.ToArray();
    }

    /// <summary>
    /// Joins the text of columns 1 to cols with |, so a whole row compares as one string, with
    /// empty cells as empty segments.
    /// </summary>
    private static string Row(IXLWorksheet ws, int row, int cols) =>
        string.Join("|", Enumerable.Range(1, cols).Select(c => ws.Cell(row, c).GetString()));

    /// <summary>
    /// Single throws when no validation, or more than one, starts in that column.
    /// </summary>
    private static IXLDataValidation Dv(IXLWorksheet ws, int col) =>
        ws.DataValidations.Single(v => v.Ranges.Any(r => r.FirstColumn().ColumnNumber() == col));

    [Fact]
    public async Task ListToExcelByte_writes_title_merged_headers_captions_and_data()
    {
        using var app = await TestApp.StartAsync();
        // Expected layout: title in row 1, merged group headers in row 2, column headers in row 3
        // and data from row 4. Switching feature 7 on keeps the Birth column.
        var bytes = await app.ServiceProvider.GetRequiredService<IAppAssistant>().ListToExcelByte(Rows, null, "大标题",
            [new MergeHeaderInfo { StartColumn = 1, EndColumn = 2, HeaderText = "基本" }], new() { [7] = true });

        using var wb = Open(bytes);
        var ws = wb.Worksheet("Sheet1");
        Assert.Equal("大标题", ws.Cell(1, 1).GetString());
        // The title is merged across all five exported columns, and the group header across the
        // columns it names.
        Assert.Equal("A1:E1", ws.Cell(1, 1).MergedRange().RangeAddress.ToString());
        Assert.Equal("A2:B2", ws.Cell(2, 1).MergedRange().RangeAddress.ToString());
        Assert.Equal("基本", ws.Cell(2, 1).GetString());
        Assert.Equal("启用|姓名|生日|At|备注", Row(ws, 3, 5));
        // Booleans become 是/否, DateOnly values yyyy-MM-dd and DateTime values yyyy-MM-dd HH:mm:ss,
        // while the "--" note is written blank.
        Assert.Equal("是|张三|2024-01-02|2024-01-02 03:04:05|", Row(ws, 4, 5));
        Assert.Equal("否|李四|2023-12-31|2023-12-31 00:00:00|x", Row(ws, 5, 5));
        // Panes freeze through the header row, and the auto-filter spans the header plus the data
        // rows.
        Assert.Equal(3, ws.SheetView.SplitRow);
        Assert.Equal("A3:E5", ws.AutoFilter.Range.RangeAddress.ToString());
    }

    [Theory]
    [InlineData(1, null, "姓名|备注")]
    [InlineData(null, false, "启用|姓名|At|备注")]
    public async Task ListToExcelByte_filters_by_export_number_and_feature(int? exportNumber, bool? feature, string headers)
    {
        using var app = await TestApp.StartAsync();
        var bytes = await app.ServiceProvider.GetRequiredService<IAppAssistant>().ListToExcelByte(Rows, exportNumber,
            featureStates: feature is { } f ? new() { [7] = f } : null);

        using var wb = Open(bytes);
        // Reads one column beyond the expected count and trims only trailing bars, so an
        // unexpected extra column still fails the comparison.
        Assert.Equal(headers, Row(wb.Worksheet(1), 1, headers.Split('|').Length + 1).TrimEnd('|'));
    }

    [Fact]
    public async Task DataTableToExcelByteAsync_writes_captions_and_dates_as_text()
    {
        var table = new DataTable();
        table.Columns.Add("A").Caption = "甲";
        table.Columns.Add("D", typeof(DateTime)).Caption = "日期";
        // A midnight DateTime is written as date only and any other as date and time, both as text
        // cells. Caption supplies the header.
        table.Rows.Add("1", new DateTime(2024, 5, 6));
        table.Rows.Add("2", new DateTime(2024, 5, 6, 7, 8, 9));

        using var wb = Open(await XmlExcelHelper.Instance.DataTableToExcelByteAsync(table));
        var ws = wb.Worksheet(1);
        Assert.Equal("甲|日期", Row(ws, 1, 2));
        Assert.Equal("1|2024-05-06", Row(ws, 2, 2));
        Assert.Equal("2|2024-05-06 07:08:09", Row(ws, 3, 2));
        Assert.Equal(XLDataType.Text, ws.Cell(2, 2).DataType);
    }

    /// <summary>
    /// Puts t.xlsx in the ExportTemplate folder under the temp directory, where the template export
    /// looks when Settings:FileSavePath points there. A1 and B2 hold template text that must
    /// survive the fill.
    /// </summary>
    private void MakeExportTemplate()
    {
        var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Sheet1");
        ws.Cell(1, 1).Value = "模板标题";
        ws.Cell(2, 2).Value = "姓名";
        Directory.CreateDirectory(Path.Combine(_dir, "ExportTemplate"));
        File.WriteAllBytes(Path.Combine(_dir, "ExportTemplate", "t.xlsx"), Save(wb));
    }

    [Fact]
    public async Task ListToExcelByteTemplate_fills_template_at_row_and_column()
    {
        MakeExportTemplate();
        // Export number 1 limits the columns to Name and Note, which are written from row 3
        // starting at column B, leaving A empty.
        using var app = await TestApp.StartAsync(new() { ["Settings:FileSavePath"] = _dir });
        var bytes = await app.ServiceProvider.GetRequiredService<IAppAssistant>()
            .ListToExcelByteTemplate(Rows, 1, templateName: "t.xlsx", row: 3, column: 2);

        using var wb = Open(bytes);
        var ws = wb.Worksheet("Sheet1");
        Assert.Equal(("模板标题", "姓名"), (ws.Cell(1, 1).GetString(), ws.Cell(2, 2).GetString()));
        Assert.Equal("|张三|", Row(ws, 3, 3));
        Assert.Equal("|李四|x", Row(ws, 4, 3));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ListToExcelByteTemplate_reports_missing_setting_or_template(bool blankSetting)
    {
        MakeExportTemplate();
        // A whitespace-only setting is reported as unconfigured through UserFriendlyException. A
        // configured path with a missing template surfaces FileNotFoundException.
        using var app = await TestApp.StartAsync(new() { ["Settings:FileSavePath"] = blankSetting ? " " : _dir });
        var ex = await Record.ExceptionAsync(() => app.ServiceProvider.GetRequiredService<IAppAssistant>()
            .ListToExcelByteTemplate(Rows, templateName: "missing.xlsx"));

        if (blankSetting) Assert.Equal("Settings:FileSavePath 未配置", Assert.IsType<UserFriendlyException>(ex).Message);
        else Assert.IsType<FileNotFoundException>(ex);
    }

    /// <summary>
    /// Sheet First holds one header and one row. Sheet Data holds property-name headers in row 1, a
    /// description row 2 and data from row 3. The second data row has an unparsable Ref, blank
    /// Count and Name, and no Maybe cell.
    /// </summary>
    private string MakeReadWorkbook()
    {
        var wb = new XLWorkbook();
        var first = wb.AddWorksheet("First");
        first.Cell(1, 1).Value = "Name";
        first.Cell(2, 1).Value = "首表";
        var ws = wb.AddWorksheet("Data");
        string[] headers = ["Id", "Ref", "Kind", "Age", "Count", "Score", "Name", "Maybe"];
        for (var c = 0; c < headers.Length; c++)
        {
            ws.Cell(1, c + 1).Value = headers[c];
            ws.Cell(2, c + 1).Value = "说明";
        }

        var id = new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff");
        XLCellValue[][] rows =
        [
            [id.ToString(), id.ToString(), "Beta", 30, 7, 1.5, "张三", "Beta"],
            [id.ToString(), "not-a-guid", "Alpha", 31, Blank.Value, 2, Blank.Value]
        ];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                ws.Cell(r + 3, c + 1).Value = rows[r][c];
        var path = Path.Combine(_dir, "read.xlsx");
        File.WriteAllBytes(path, Save(wb));
        return path;
    }

    [Fact]
    public async Task ExcelToDataTableAsync_then_ConvertDataTableToDtoList_maps_types()
    {
        var path = MakeReadWorkbook();
        // "data" finds the Data sheet, so the sheet lookup ignores case. Row 2 is skipped as a
        // description by default.
        var table = await XmlExcelHelper.Instance.ExcelToDataTableAsync(path, "data");
        var list = XmlExcelHelper.Instance.ConvertDataTableToDtoList<ReadDto>(table);

        var id = new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff");
        Assert.Equal(2, list.Count);
        Assert.Equal((id, (Guid?)id, Kind.Beta, 30, (int?)7, 1.5m, "张三"),
            (list[0].Id, list[0].Ref, list[0].Kind, list[0].Age, list[0].Count, list[0].Score, list[0].Name));
        // Blank or unparsable values for nullable members become null, so not-a-guid reads as a
        // null Ref instead of throwing. Enums are parsed by name.
        Assert.Equal((id, (Guid?)null, Kind.Alpha, 31, (int?)null, 2m, (string?)null),
            (list[1].Id, list[1].Ref, list[1].Kind, list[1].Age, list[1].Count, list[1].Score, list[1].Name));
        Assert.Equal([Kind.Beta, null], list.Select(x => x.Maybe));

        // An empty sheet name selects the first sheet. With the description flag off, row 2 is
        // data. With the header flag off too, the header row itself comes back as data.
        var first = await XmlExcelHelper.Instance.ExcelToDataTableAsync(path, "", isSecondRowDescription: false);
        Assert.Equal("首表", Assert.Single(first.Rows.Cast<DataRow>())["Name"]);
        var noHeader = await XmlExcelHelper.Instance.ExcelToDataTableAsync(path, "", false, false);
        Assert.Equal(["Name", "首表"], noHeader.Rows.Cast<DataRow>().Select(r => r[0]));
    }

    [Fact]
    public async Task ExcelToDataTableAsync_wraps_missing_sheet_and_conversion_names_the_field()
    {
        // The missing sheet's ArgumentException reaches the caller wrapped as the InnerException
        // of a plain Exception.
        var ex = await Assert.ThrowsAsync<Exception>(() => XmlExcelHelper.Instance.ExcelToDataTableAsync(MakeReadWorkbook(), "Nope"));
        Assert.IsType<ArgumentException>(ex.InnerException);

        var table = new DataTable();
        table.Columns.Add("Age");
        table.Rows.Add("abc");
        // Conversion failures name the field in brackets; here it is Age, given the text abc.
        Assert.Contains("[Age]", Assert.ThrowsAny<Exception>(() => XmlExcelHelper.Instance.ConvertDataTableToDtoList<ReadDto>(table)).Message);
    }

    [Fact]
    public void WriteExcel_builds_import_template_with_styles_validations_and_note()
    {
        var items = new[] { new ImportRow { Name = "张三", Sex = "男", Age = 30, Tag = "a,b" } };
        // The colon is removed from the sheet name, and the note is placed in an extra column
        // after the import columns.
        using var wb = Open(XmlExcelHelper.Instance.WriteExcel("人员:导入", items, noteText: "说明文字"));
        var ws = wb.Worksheet("人员导入");

        Assert.Equal("性别|姓名|Age|Long|Tag|导入说明", Row(ws, 1, 6));
        Assert.Equal("男|张三|30||a,b|说明文字", Row(ws, 2, 6));
        Assert.Equal(XLColor.Red, ws.Cell(1, 2).Style.Font.FontColor);
        Assert.NotEqual(XLColor.Red, ws.Cell(1, 1).Style.Font.FontColor);
        Assert.Equal(XLColor.FromHtml("#FFF7E6"), ws.Cell(1, 1).Style.Fill.BackgroundColor);
        Assert.Equal(XLColor.FromHtml("#FFF7E6"), ws.Cell(1, 5).Style.Fill.BackgroundColor);
        // The note is grey, and the auto-filter covers only the import columns, not the note
        // column.
        Assert.Equal(XLColor.Gray, ws.Cell(2, 6).Style.Font.FontColor);
        Assert.Equal("A1:E2", ws.AutoFilter.Range.RangeAddress.ToString());

        var sex = Dv(ws, 1);
        // Short options without commas go inline as a quoted list over rows 2 to 200, and
        // AllowBlank sets IgnoreBlanks.
        Assert.Equal((XLAllowedValues.List, "\"男,女\"", true, "A2:A200"),
            (sex.AllowedValues, sex.Value, sex.IgnoreBlanks, sex.Ranges.Single().RangeAddress.ToString()));
        var age = Dv(ws, 3);
        Assert.Equal((true, "提示", "填数字"), (age.ShowInputMessage, age.InputTitle, age.InputMessage));
        // Name has neither options nor a prompt, and the note column gets no validation.
        Assert.DoesNotContain(ws.DataValidations, v => v.Ranges.Any(r => r.FirstColumn().ColumnNumber() is 2 or 6));

        // Long option lists, and lists whose values contain commas, go to the hidden sheet, one
        // column per such member in column order, and the validation refers to that range. Long
        // uses A1:A3. Tag's a,b and c use B1:B2. Tag lacks AllowBlank, so blanks are not ignored.
        var options = wb.Worksheet("_导入选项");
        Assert.Equal(XLWorksheetVisibility.Hidden, options.Visibility);
        Assert.Equal(L + "1|a,b", Row(options, 1, 2));
        Assert.Equal(L + "3|", Row(options, 3, 2));
        Assert.Contains("$A$1:$A$3", Dv(ws, 4).Value);
        Assert.Equal((true, false), (Dv(ws, 5).Value.Contains("$B$1:$B$2"), Dv(ws, 5).IgnoreBlanks));
    }

    [Fact]
    public void BuildColumns_rejects_type_without_import() =>
        Assert.Throws<InvalidOperationException>(() => XmlExcelHelper.BuildColumns<ExportRow>());

    [Theory]
    [InlineData("a:b\\c/d?e*f[g]h\ti", "abcdefghi")]
    [InlineData("  '[x]'  ", "x")]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123456789", "abcdefghijklmnopqrstuvwxyz01234")]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123😀xyz", "abcdefghijklmnopqrstuvwxyz0123")]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123 x", "abcdefghijklmnopqrstuvwxyz0123")]
    [InlineData("   ", "Sheet1")]
    [InlineData("[]'", "Sheet1")]
    public void NormalizeSheetName_cleans_and_cuts(string input, string expected) =>
        Assert.Equal(expected, XmlExcelHelper.NormalizeSheetName(input));

    [Fact]
    public void ReadExcel_reads_text_rows_by_header()
    {
        var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("S");
        // Column 2 has no header, so its values are ignored. Row 3 is empty and is skipped. Row 5
        // has only whitespace under a real header, so it also counts as empty.
        XLCellValue[][] cells =
        [
            ["Name", Blank.Value, "Date", "Flag", "Num", "Dec"],
            [" 张三 ", "x", new DateTime(2024, 1, 2), true, 12.0, 12.5],
            [],
            ["李四", Blank.Value, new DateTime(2024, 1, 2, 3, 4, 5), false],
            ["  ", "only blank header"]
        ];
        for (var r = 0; r < cells.Length; r++)
            for (var c = 0; c < cells[r].Length; c++)
                ws.Cell(r + 1, c + 1).Value = cells[r][c];

        var result = XmlExcelHelper.Instance.ReadExcel(Save(wb));

        // Headers keep their case, while Values lookups ignore it. RowNo reports the sheet row
        // numbers 2 and 4.
        Assert.Equal(["Name", "Date", "Flag", "Num", "Dec"], result.Headers);
        Assert.Equal([2, 4], result.Rows.Select(x => x.RowNo));
        string Values(int i) => string.Join("|", new[] { "NAME", "date", "flag", "num", "dec" }.Select(k => result.Rows[i].Values[k]));
        // Values are trimmed. Dates use the export formats, booleans become 是/否, and 12.0 loses
        // its decimal part. Missing cells read as empty strings.
        Assert.Equal("张三|2024-01-02|是|12|12.5", Values(0));
        Assert.Equal("李四|2024-01-02 03:04:05|否||", Values(1));
        // Empty input is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => XmlExcelHelper.Instance.ReadExcel([]));
    }

    /// <summary>
    /// Builds an xls or xlsx template with identical sheets A and B: header row 0 (one header with
    /// a space, one numeric), a 30-point styled source row 1 and a 合计 row 2. Sheet B is made
    /// active. Returns the bytes and the style index to compare against filled cells.
    /// </summary>
    private static (byte[] Bytes, short Style) MakeFillTemplate(bool xls = false)
    {
        IWorkbook wb = xls ? new HSSFWorkbook() : new XSSFWorkbook();
        var style = wb.CreateCellStyle();
        style.FillForegroundColor = IndexedColors.Yellow.Index;
        style.FillPattern = FillPattern.SolidForeground;
        foreach (var name in new[] { "A", "B" })
        {
            var sheet = wb.CreateSheet(name);
            var head = sheet.CreateRow(0);
            head.CreateCell(0).SetCellValue("姓名");
            head.CreateCell(1).SetCellValue("年 龄");
            head.CreateCell(2).SetCellValue(2024);
            var src = sheet.CreateRow(1);
            src.HeightInPoints = 30;
            for (var c = 0; c < 3; c++) src.CreateCell(c).CellStyle = style;
            sheet.CreateRow(2).CreateCell(0).SetCellValue("合计");
        }

        wb.SetActiveSheet(1);
        using var s = new MemoryStream();
        // The true argument leaves the stream open, so ToArray still works after writing.
        wb.Write(s, true);
        return (s.ToArray(), style.Index);
    }

    private static readonly object[] People = [new FillRow { Name = "张三", Age = 30 }, new FillRow { Name = "李四", Age = 31 }];

    private static string Cells(ISheet sheet, int row) =>
        string.Join("|", Enumerable.Range(0, 3).Select(c => sheet.GetRow(row)?.GetCell(c)?.ToString() ?? ""));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task FillAsync_fills_named_sheets_with_style_row_and_filter(bool xls)
    {
        var (bytes, style) = MakeFillTemplate(xls);
        await using var output = await FillDataToExcelHelper.FillAsync(new MemoryStream(bytes),
            new Fill { SheetName = "A", HeadRowIndex = 0, SrcRowIndex = 1, StartRowIndex = 2, FillDatas = People },
            new Fill { SheetName = "B", HeadRowIndex = 0, SrcRowIndex = 1, StartRowIndex = 2, FillDatas = People[..1], PropertyFilter = p => p.Name == "Age" });

        var wb = WorkbookFactory.Create(output);
        var a = wb.GetSheet("A");
        // Data is inserted at StartRowIndex and pushes 合计 down. 年 龄 still matches the Age column,
        // but Other and the numeric header column stay empty.
        Assert.Equal(["张三|30|", "李四|31|", "合计||"], new[] { 2, 3, 4 }.Select(r => Cells(a, r)));
        // Every inserted row copies the source row's cell style and its height.
        Assert.All(a.GetRow(3).Cells, c => Assert.Equal(style, c.CellStyle.Index));
        Assert.Equal(30, a.GetRow(2).HeightInPoints);
        // The PropertyFilter matches Age, and Age stays empty, so matching properties are excluded
        // and sheet B gets only the name.
        Assert.Equal(["张三||", "合计||"], new[] { 2, 3 }.Select(r => Cells(wb.GetSheet("B"), r)));
    }

    [Fact]
    public async Task FillAsync_single_overload_fills_active_sheet_below_header()
    {
        var (bytes, _) = MakeFillTemplate();
        // This overload fills the active sheet B, inserting at row 1 directly under the header.
        // The empty styled row and 合计 shift down, and sheet A is left as it was.
        await using var output = await FillDataToExcelHelper.FillAsync(new MemoryStream(bytes), People[..1]);

        var wb = new XSSFWorkbook(output);
        Assert.Equal(["张三|30|", "||", "合计||"], new[] { 1, 2, 3 }.Select(r => Cells(wb.GetSheet("B"), r)));
        Assert.Equal("合计||", Cells(wb.GetSheet("A"), 2));
    }

    [Theory]
    [InlineData(3, 1, 2, "HeadRowIndex")]
    [InlineData(0, 0, 2, "SrcRowIndex")]
    [InlineData(1, null, 1, "StartRowIndex")]
    public async Task FillAsync_rejects_bad_indexes(int head, int? src, int start, string param)
    {
        // Cases: a header index beyond the template's rows, a source row equal to the header row,
        // and a start row not below the header. Each case must report the offending parameter
        // name.
        var fill = new Fill { HeadRowIndex = (short)head, SrcRowIndex = (short?)src, StartRowIndex = (short)start, FillDatas = People };
        var ex = await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => FillDataToExcelHelper.FillAsync(new MemoryStream(MakeFillTemplate().Bytes), fill));
        Assert.Equal(param, ex.ParamName);
    }
}
