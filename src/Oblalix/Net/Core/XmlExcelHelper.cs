/*
 * Moves tabular data between ClosedXML workbooks, DataTables, typed DTO lists and per-row text
 * dictionaries. Export paths build a sheet with text-formatted columns, optional title and header
 * rows, thin borders, frozen headers and an auto-filter, then save to a path or a memory stream.
 * The import-template path reads [Import] attributes into column definitions, writes styled
 * headers and attaches dropdown or hint validations, moving long option lists to a hidden helper
 * sheet. Reading back yields either a DataTable with cell-typed values or string dictionaries
 * keyed by header. Dates, booleans and whole numbers come back as the same text the template
 * writer produces.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;
using ClosedXML.Excel;

namespace Oblalix.Net.Core;

/// <summary>
/// Holds no per-instance state, because every field is static or constant, so the shared Instance
/// and any new instance behave the same.
/// </summary>
public class XmlExcelHelper
{
    public static readonly XmlExcelHelper Instance = new();

    /// <summary>
    /// NormalizeSheetName cuts longer names down to this length.
    /// </summary>
    private const int MaxSheetNameLength = 31;
    /// <summary>
    /// Header for the appended note column when WriteExcel&lt;T&gt; gets note text but no header.
    /// </summary>
    private const string DefaultNoteColumnHeader = "导入说明";
    private static readonly char[] InvalidSheetNameChars = [':', '\\', '/', '?', '*', '[', ']'];
    /// <summary>
    /// Public so it can be passed as noteText to WriteExcel&lt;T&gt;. Its wording about red headers
    /// for required columns and a pale fill for dropdown columns matches the styling WriteExcel
    /// gives Required and IsLookup columns.
    /// </summary>
    public const string DefaultImportNoteText =
        "红色字体的列标题 = 必填项；浅黄色背景的列标题 = 下拉选项（只能从下拉列表里选，手填其它值会被拦下）；示例行可直接修改或删除，留空的行不会导入；导入失败的行会在结果文件里给出错误原因。";
    /// <summary>
    /// Validations cover at least rows 2 through 200, so blank templates still offer dropdowns and
    /// hints where users type; longer data stretches the range to its last row.
    /// </summary>
    private const int ValidationRowSpan = 200;
    /// <summary>
    /// Upper bound for an inline comma-separated option list and for input and error messages. A
    /// longer option list goes to the hidden option sheet instead.
    /// </summary>
    private const int InlineListMaxLength = 255;
    /// <summary>
    /// Hidden sheet that BuildOptionListRange creates once per workbook and fills with one column
    /// per long option list.
    /// </summary>
    private const string ListSheetName = "_导入选项";
    /// <summary>
    /// Header fill for IsLookup columns in WriteExcel.
    /// </summary>
    private static readonly XLColor LookupColumnHeaderColor = XLColor.FromHtml("#FFF7E6");


    /// <summary>
    /// 将数据表(DataTable)导出为Excel文件<br />
    /// filePath为MemoryStream时直接返回一个MemoryStream流对象。<br />
    /// sheetName：工作表名（写盘文件路径不能取工作表名，必须显式指定文件路径）
    /// </summary>
    public async Task<MemoryStream> DataTableToExcelAsync(string filePath, DataTable dataTable, string sheetName, bool isColumnWritten = true,
        bool isCaptionWritten = false, List<MergeHeaderInfo> mergeHeaders = null!, string bigTitle = null!)
    {
        // Runs the synchronous ClosedXML work on the thread pool. Blocks are laid out top-down:
        // optional merged title, optional merged group headers, optional column names, optional
        // captions, then data, with currentRow moving past each block written. Example: with a
        // title and column names only, the title is row 1, the names are row 2 and data starts at
        // row 3.
        return await Task.Run(() =>
        {
            // The caller owns this stream. It is filled only when filePath is the literal
            // "MemoryStream"; otherwise it comes back empty and the workbook goes to disk.
            var memoryStream = new MemoryStream();
            try
            {
                using var workbook = new XLWorkbook();

                // 创建工作表
                var worksheet = workbook.Worksheets.Add(NormalizeSheetName(sheetName));
                // 设置默认列宽
                worksheet.RowHeight = 20; // 这里设置为20像素左右
                worksheet.ColumnWidth = 20;
                worksheet.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                worksheet.Style.Alignment.WrapText = true;
                // Marks every data column as text, so entries typed into them later are kept as
                // text.
                if (dataTable.Columns.Count > 0)
                    worksheet.Columns(1, dataTable.Columns.Count).Style.NumberFormat.Format = "@";

                var currentRow = 1;
                // Tracks the last header row written; captions win over names when both are on.
                // Zero means no header row, which turns off freezing and the filter.
                var colHeadRow = 0;
                // 写入标题（如果需要让标题垂直居中）
                if (!string.IsNullOrWhiteSpace(bigTitle) && dataTable.Columns.Count > 0)
                {
                    // Write title
                    var titleRange = worksheet.Range(currentRow, 1, currentRow, dataTable.Columns.Count);
                    titleRange.Merge();
                    titleRange.Value = bigTitle;
                    titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    titleRange.Style.Font.FontSize = 16;
                    worksheet.Row(currentRow).Height = 30;

                    currentRow++;
                }

                // 写入合并的列头（如导出的大列标题）
                if (mergeHeaders != null && mergeHeaders.Count > 0)
                {
                    // StartColumn and EndColumn are 1-based sheet columns used as given. All group
                    // headers share one row, which is consumed once after the loop.
                    foreach (var mergeHeader in mergeHeaders)
                    {
                        var range = worksheet.Range(currentRow, mergeHeader.StartColumn, currentRow,
                            mergeHeader.EndColumn);
                        range.Merge();
                        range.Value = mergeHeader.HeaderText;
                        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    }

                    currentRow++;
                }

                // 写入列名
                if (isColumnWritten)
                {
                    for (var col = 0; col < dataTable.Columns.Count; col++)
                        worksheet.Cell(currentRow, col + 1).Value =
                            dataTable.Columns[col].ColumnName; // 写入列标题（列名）
                    colHeadRow = currentRow;
                    currentRow++;
                }

                // 写入描述
                if (isCaptionWritten)
                {
                    for (var col = 0; col < dataTable.Columns.Count; col++)
                        worksheet.Cell(currentRow, col + 1).Value = dataTable.Columns[col].Caption; // 写入列描述
                    // Overwrites the column-name row number so that freeze and filter anchor on
                    // the caption row, the one directly above the data.
                    colHeadRow = currentRow;
                    currentRow++;
                }

                // 写入数据
                if (dataTable.Columns.Count > 0 && dataTable.Rows.Count > 0)
                    worksheet.Cell(currentRow, 1).InsertData(ToTextDataTable(dataTable).AsEnumerable()).Style
                        .Alignment.Horizontal = XLAlignmentHorizontalValues.Left; // 写入行数据

                //单元格边框
                if (dataTable.Columns.Count > 0)
                {
                    // The border runs from sheet row 1 to the last data row; currentRow still
                    // points at the first data row, hence the minus one. Example: a title, column
                    // names and 5 data rows give currentRow 3 and a border over rows 1 to 7. With
                    // no data rows the border ends on the last header row.
                    var range = worksheet.Range(1, 1, currentRow + dataTable.Rows.Count - 1,
                        dataTable.Columns.Count); // 边框范围
                    range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                }

                //标题冻结和筛选行
                if (dataTable.Columns.Count > 0 && colHeadRow > 0)
                {
                    // Freezes every row down to and including the header row, so the title and
                    // group headers stay visible too.
                    worksheet.SheetView.FreezeRows(colHeadRow);

                    // The filter covers the header row plus all data rows. For example, a header
                    // on row 2 with 5 rows filters rows 2 to 7.
                    var lastRowNum = colHeadRow + dataTable.Rows.Count;
                    worksheet.Range(colHeadRow, 1, lastRowNum, dataTable.Columns.Count)
                        .SetAutoFilter(); // 设置自动筛选
                }

                // The comparison ignores case, so "memorystream" also returns the stream instead
                // of writing a file with that name.
                if (filePath.Equals("MemoryStream", StringComparison.OrdinalIgnoreCase))
                    workbook.SaveAs(memoryStream);
                else
                    workbook.SaveAs(filePath);
            }
            catch (Exception ex)
            {
                // Logs, then rethrows the same exception with its stack trace intact.
                Console.WriteLine("Error exporting DataTable to Excel: " + ex.Message);
                throw;
            }

            return memoryStream;
        });
    }

    /// <summary>
    /// 将 DataTable 导出到指定的 Excel 模板中，从指定位置开始写入数据。
    /// </summary>
    /// <param name="filePath">输出文件路径（或使用 "MemoryStream"）。</param>
    /// <param name="dataTable">要写入的数据表。</param>
    /// <param name="sheetName">模板中要操作的工作表名 (必须与模板中一致)。</param>
    /// <param name="templatePath">Excel 模板文件路径。</param>
    /// <param name="row">起始写入行 (从1开始)。</param>
    /// <param name="column">起始写入列 (从1开始)。</param>
    /// <returns>如果 filePath 是 "MemoryStream"，则返回包含文件内容的 MemoryStream；否则返回空的 MemoryStream。</returns>
    public async Task<MemoryStream> DataTableToExcelTemplateAsync(string filePath, DataTable dataTable, string sheetName,
        string templatePath = "", int row = 1, int column = 1)
    {
        // Loads an existing workbook and lays the table over it from a chosen cell, leaving the
        // rest of the template as it was. Argument checks run inside the task, so a bad template
        // path surfaces as an exception from the awaited call.
        return await Task.Run(() =>
        {
            var memoryStream = new MemoryStream();
            try
            {
                // 1. 检查模板文件是否存在
                if (string.IsNullOrWhiteSpace(templatePath))
                    throw new ArgumentException("templatePath 不能为空。", nameof(templatePath));
                if (!File.Exists(templatePath)) throw new FileNotFoundException("模板文件未找到: " + templatePath, templatePath);

                using var workbook = new XLWorkbook(templatePath);
                IXLWorksheet? worksheet;
                // 2. 获取工作表：指定了名称时按名称查找（忽略大小写），否则取第一张表
                if (!string.IsNullOrEmpty(sheetName))
                    worksheet = workbook.Worksheets.FirstOrDefault(ws =>
                        ws.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
                else
                    worksheet = workbook.Worksheet(1);

                // 3. 检查工作表是否存在
                if (worksheet == null)
                    throw new ArgumentException($"Worksheet '{sheetName}' not found in the template.");

                // 写入位置由显式参数决定（1-based），未传则默认 A1。
                var startRow = Math.Max(1, row);
                // Row and column values below 1 are raised to 1, so 0 or a negative value writes
                // from A1 instead of failing.
                var startCol = Math.Max(1, column);
                // Text format covers only the columns the table will occupy, starting at startCol,
                // and it is applied even when the table has no rows.
                if (dataTable is { Columns.Count: > 0 })
                    worksheet.Columns(startCol, startCol + dataTable.Columns.Count - 1).Style.NumberFormat.Format =
                        "@";

                // With no rows or no columns, nothing is inserted and the template is saved as
                // loaded, apart from the text format above.
                if (dataTable == null || dataTable.Rows.Count == 0 || dataTable.Columns.Count == 0)
                {
                    // 如果没有数据，可以直接保存模板或返回空流
                    if (filePath.Equals("MemoryStream", StringComparison.OrdinalIgnoreCase))
                        workbook.SaveAs(memoryStream);
                    else
                        workbook.SaveAs(filePath); // 直接保存模板
                    return memoryStream;
                }

                // 7. 使用 InsertData 在指定单元格插入 DataTable
                var dataRange = worksheet.Cell(startRow, startCol).InsertData(ToTextDataTable(dataTable).AsEnumerable());

                // 可选：设置新插入数据的对齐方式、边框等
                dataRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                dataRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                dataRange.Style.Alignment.WrapText = true;

                // Example: a start at row 3, column 2 with 4 rows and 3 columns gives a border
                // over B3:D6. Only the data block gets borders, not the template around it.
                var endRow = startRow + dataTable.Rows.Count - 1;
                var endCol = startCol + dataTable.Columns.Count - 1;
                var range =
                    worksheet.Range(startRow, startCol, endRow, endCol); // 边框范围
                range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                if (filePath.Equals("MemoryStream", StringComparison.OrdinalIgnoreCase))
                    workbook.SaveAs(memoryStream);
                else
                    workbook.SaveAs(filePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error exporting DataTable to Excel template: " + ex.Message);
                throw;
            }


            return memoryStream;
        });
    }

    /// <summary>
    /// 把数据按“文本”带出去：ClosedXML 的 InsertData 会保留 DateTime 单元格类型，
    /// 而文本格式（NumberFormat "@"）不会强制成文本，单元格照样会被识别成日期。
    /// 纯日期（时间为 00:00:00）写成 yyyy-MM-dd，其它带时分秒的写成
    /// yyyy-MM-dd HH:mm:ss。没有 DateTime 时返回原表，零拷贝。
    /// </summary>
    private static DataTable ToTextDataTable(DataTable source)
    {
        // When no column is declared as DateTime, the source table itself is returned, so callers
        // must not assume they hold a copy.
        if (!source.Columns.Cast<DataColumn>()
                .Any(x => x.DataType == typeof(DateTime) || x.DataType == typeof(DateTime?)))
            return source;

        // Clone copies the schema without rows, which lets the column types switch to string
        // before any data is added.
        var text = source.Clone();
        foreach (DataColumn column in text.Columns)
            if (column.DataType == typeof(DateTime) || column.DataType == typeof(DateTime?))
                column.DataType = typeof(string);
        foreach (DataRow sourceRow in source.Rows)
        {
            // Rows.Add() with no arguments appends a row of default values, which is then filled
            // cell by cell by column name.
            var target = text.Rows.Add();
            foreach (DataColumn column in source.Columns)
            {
                var value = sourceRow[column];
                // Values are tested per cell, so DBNull and non-date values are copied unchanged.
                // A value at exactly midnight becomes date-only text, and any other time keeps
                // seconds. No culture is passed here, unlike ToCellText.
                if (value is DateTime dateTime)
                    target[column.ColumnName] = dateTime.TimeOfDay == TimeSpan.Zero
                        ? dateTime.ToString("yyyy-MM-dd")
                        : dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                else
                    target[column.ColumnName] = value;
            }
        }

        return text;
    }

    /// <summary>
    /// 将 Excel 数据转换为 DataTable
    /// </summary>
    /// <param name="filePath">Excel 文件路径</param>
    /// <param name="sheetName">要读取的工作表名，为空则读取第一张表</param>
    /// <param name="isFirstRowKeyword">第一行是否是列头</param>
    /// <param name="isSecondRowDescription">第二行是否是描述（如果填true，则会从第三行开始读取数据）</param>
    /// <returns></returns>
    public async Task<DataTable> ExcelToDataTableAsync(string filePath, string sheetName, bool isFirstRowKeyword = true,
        bool isSecondRowDescription = true)
    {
        // Reads one sheet into an untyped table. The header row is optional and the description
        // row can be skipped; each remaining used row becomes a DataRow whose values keep the
        // cell's own type.
        return await Task.Run(() =>
        {
            var dataTable = new DataTable();

            try
            {
                // ClosedXML opens filePath directly. Any failure inside, including a missing
                // sheet, is rethrown as a generic exception with the original as InnerException.
                using var workbook = new XLWorkbook(filePath);
                var ws = !string.IsNullOrEmpty(sheetName)
                    ? workbook.Worksheets.FirstOrDefault(worksheet =>
                        worksheet.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase))
                    : workbook.Worksheet(1);
                if (ws == null)
                    throw new ArgumentException($"Worksheet '{sheetName}' not found in the file.");

                // Only the used range is read, so its first column need not be sheet column A, and
                // row.Cell below counts from the range's left edge.
                var usedRange = ws.RangeUsed();
                if (usedRange == null) throw new InvalidOperationException("The worksheet is empty or has no valid data.");

                // RowsUsed drops rows with no content, so indexes into rows count used rows, not
                // sheet rows, and a blank line between data rows simply disappears.
                var rows = usedRange.RowsUsed().ToList();

                // Add columns to DataTable based on the first row (header)
                var startDataRow = 1;
                if (isFirstRowKeyword && rows.Count > 0)
                {
                    // Header text becomes the column name. An empty header gets a default name
                    // from DataColumnCollection, while two identical headers make Add throw.
                    foreach (var cell in rows[0].Cells()) dataTable.Columns.Add(cell.GetString());
                    startDataRow++;
                }
                else
                    // 没有列头时按已用区域的列数建列（Column1、Column2……）
                    for (var c = 0; c < usedRange.ColumnCount(); c++) dataTable.Columns.Add();

                // Skip the second row if it's a description
                if (isSecondRowDescription) startDataRow++;

                // Add data rows to DataTable
                for (var i = startDataRow - 1; i < rows.Count; i++)
                {
                    // startDataRow is 1-based, which is why i starts at startDataRow - 1. With
                    // both the header and the description flag on, startDataRow is 3 and reading
                    // begins at rows[2].
                    var row = rows[i]; // Skip header row if required
                    var dataRow = dataTable.NewRow();

                    for (var j = 0; j < dataTable.Columns.Count; j++)
                    {
                        var cell = row.Cell(j + 1); // ClosedXML column indices are 1-based.
                        // Each cell keeps its native type: text as string, numbers as double,
                        // dates as DateTime and booleans as bool. Any other type, such as an error
                        // value, becomes DBNull.
                        if ((cell != null) && cell.DataType != XLDataType.Blank)
                            dataRow[j] = cell.DataType switch
                            {
                                XLDataType.Text => cell.GetString(),
                                XLDataType.Number => cell.GetDouble(),
                                XLDataType.DateTime => cell.GetDateTime(),
                                XLDataType.Boolean => cell.GetBoolean(),
                                _ => DBNull.Value
                            };
                        else
                            dataRow[j] = DBNull.Value; // Handle empty cells
                    }

                    dataTable.Rows.Add(dataRow);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading Excel file: " + ex.Message);
                throw new Exception("Failed to convert Excel to DataTable.", ex);
            }

            return dataTable;
        });
    }

    /// <summary>
    /// 将List数据集导出转成dt数据集
    /// </summary>
    public DataTable ListToDataTable<T>(IReadOnlyList<T> collection, int? exportNumber = null,
        Dictionary<int, bool>? featureStates = null) //受实体[Export]属性控制
    {
        //设置表名
        var table = new DataTable { TableName = typeof(T).Name };
        // Only properties with [Export] pass. When exportNumber is given, ExportNumbers must
        // contain it. When featureStates is given, every number in FeatureNumbers must be present
        // and true, so a missing key also drops the property; for example, FeatureNumbers {1,2}
        // with states {1:true} is excluded. OrderBy is stable, so equal Order values keep the
        // order GetProperties returned.
        var properties = typeof(T).GetProperties() // 获取类型中的所有属性（字段）
            .Select(p => new
            {
                Property = p,
                ExportAttr = p.GetCustomAttribute<ExportAttribute>()
            })
            .Where(x => x.ExportAttr != null &&
                        (!exportNumber.HasValue ||
                         (x.ExportAttr.ExportNumbers != null &&
                          x.ExportAttr.ExportNumbers.Contains(exportNumber.Value))) &&
                        (featureStates == null ||
                         x.ExportAttr.FeatureNumbers == null ||
                         x.ExportAttr.FeatureNumbers.All(fn =>
                             featureStates.ContainsKey(fn) && featureStates[fn]))
            ) // 只提取带有指定标志的属性
            .OrderBy(x => (x.ExportAttr?.Order == 0 ? int.MaxValue : x.ExportAttr?.Order) ??
                          int.MaxValue) // Order 为 0 的排到最后
            .Select(x => x.Property)
            .ToList();

        //创建列（如果字段设置了DisplayName的话则用列头文本）
        foreach (var p in properties)
        {
            // 默认用属性名称作为列名
            var columnName = p.Name;
            // The column name stays the property name so that rows can be filled by p.Name below.
            // Only the caption takes the Display name, which DataTableToExcelAsync writes when
            // isCaptionWritten is on.
            var columnCaption = columnName;

            // 检查属性是否有 DisplayAttribute 并更改列名和描述
            if (p.CustomAttributes.Any(x => x.AttributeType == typeof(DisplayAttribute)))
            {
                //将列描述(ColumnName)重命名
                var attribute = p.GetCustomAttribute<DisplayAttribute>(); // 获取 DisplayAttribute
                columnCaption = attribute?.Name ?? columnName;
            }

            // 将列名称及描述写入表中
            var dataColumn = table.Columns.Add(columnName);
            dataColumn.Caption = columnCaption;
        }

        //向表中写入数据
        foreach (var item in collection)
        {
            var dr = table.NewRow();
            foreach (var p in properties)
            {
                var tempValue = p.GetValue(item); // 获取属性值
                if (table.Columns.Contains(p.Name)) // 确保表中列名和 dto 的列名相一致，因为我们开头添加列名是通过属性名来设置
                {
                    // 把属性值写入表中
                    if (tempValue is bool tempBool)
                        // 如果属性值是bool的话则修改为文字描述
                        dr[p.Name] = tempBool ? "是" : "否";
                    else if (tempValue is string tempStr && tempStr == "--")
                        // 如果属性值是占位符 "--" 的话则修改为空值，不然导入会报错
                        dr[p.Name] = DBNull.Value;
                    else if (tempValue is DateOnly tempDateOnly)
                        //如果属性值是时间类型的话则格式化时间类型，不然导入的时候数据库会报错（因为带有小数点，被识别为字符串，导致报错）
                        dr[p.Name] = tempDateOnly.ToString("yyyy-MM-dd");
                    else if (tempValue is DateTime tempDateTime)
                        //如果属性值是时间类型的话则格式化时间类型，不然导入的时候数据库会报错（因为带有小数点，被识别为字符串，导致报错）
                        dr[p.Name] = tempDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    else
                        // 否则属性值直接写入表中
                        dr[p.Name] = tempValue ?? DBNull.Value;
                }
            }

            table.Rows.Add(dr);
        }

        return table;
    }

    /// <summary>
    /// 将db查询出来的数据表转换成指定类型的的Dto集合
    /// </summary>
    public List<T> ConvertDataTableToDtoList<T>(DataTable dt)
    {
        // Null or empty input yields an empty list, never null.
        if (dt == null || dt.Rows.Count == 0) return new List<T>();

        var list = new List<T>();
        // 获取 DTO 类的所有公共属性
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (DataRow row in dt.Rows)
            try
            {
                // 创建 DTO 实例
                T? dto = Activator.CreateInstance<T>();
                // Each DTO comes from T's parameterless constructor. A failure on any row is
                // rethrown with its message and stops the whole conversion at that row.
                MapDataRowToDto(row, dto, properties);
                list.Add(dto);
            }
            catch (Exception ex)
            {
                throw new Exception($"行数据转换失败: {ex.Message}", ex);
            }

        return list;
    }

    /// <summary>
    /// 将 DataRow 的数据映射到 DTO 对象
    /// </summary>
    private void MapDataRowToDto<T>(DataRow row, T dto, PropertyInfo[] properties) // t 代表dto
    {
        // 遍历 DTO 的每个属性
        foreach (var prop in properties)
            // 检查 DataRow 中是否有与属性名称匹配的列
            if (row.Table.Columns.Contains(prop.Name) && row[prop.Name] != DBNull.Value)
                try
                {
                    // 动态转换类型并赋值
                    var value = ConvertValue(row[prop.Name], prop.PropertyType);
                    // Reached only for properties that have a same-named column holding a
                    // non-DBNull value. All other properties keep whatever the constructor set.
                    prop.SetValue(dto, value);
                }
                catch (Exception ex)
                {
                    throw new Exception($"字段 [{prop.Name}] 转换失败: {ex.Message}", ex);
                }
    }

    /// <summary>
    /// 处理类型转换，支持可空类型和基础类型
    /// </summary>
    private object? ConvertValue(object value, Type targetType)
    {
        // Null values, and text that is empty or whitespace after ToString, map to null before any
        // type check.
        if ((value == null) || (targetType == null)) return null;

        // 如果值为空字符串，返回null
        if (string.IsNullOrWhiteSpace(value.ToString())) return null;

        // Checks run in this order: assignable as-is, Guid, Guid?, enum, Nullable<T>, then
        // Convert.ChangeType. A value already of the target type is returned unchanged.
        try
        {
            // 如果类型相同，直接返回
            if (targetType.IsAssignableFrom(value.GetType())) return value;

            // 处理 GUID 类型
            if (targetType == typeof(Guid))
            {
                if (Guid.TryParse(value.ToString(), out var guid)) return guid;

                // A non-nullable Guid fails on unparsable text, while Guid? below returns null for
                // the same input.
                throw new Exception($"无法将值 '{value}' 转换为 Guid 类型");
            }

            // 处理可空的 GUID 类型
            if (targetType == typeof(Guid?))
            {
                if (Guid.TryParse(value.ToString(), out var guid)) return guid;

                return null;
            }

            // 处理 Enum 类型
            if (targetType.IsEnum) return Enum.Parse(targetType, value.ToString()); // 字符串解析为枚举类型

            // 处理可空类型（如 Nullable<int>）
            if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                // 获取可空类型的基础类型
                var underlyingType = Nullable.GetUnderlyingType(targetType); // int? --><System.Int32>

                // Nullable enums are handled here because IsEnum is false for Nullable<TEnum>, so
                // the enum check above misses them. Enum.Parse accepts names or numeric strings.
                if (underlyingType!.IsEnum) return Enum.Parse(underlyingType, value.ToString()!); // 可空枚举同样按字符串解析
                // Example: a double 3.0 read from a sheet into an int? becomes 3. A double 2.5
                // goes through Convert's round-half-to-even and becomes 2.
                return Convert.ChangeType(value, underlyingType); // 转换为基础类型
            }

            // 常规类型转换
            return Convert.ChangeType(value, targetType);
        }
        catch (Exception ex)
        {
            // Every failure, including the Guid one above, is wrapped once more with the value and
            // the target type name.
            throw new Exception($"无法将值 '{value}' 转换为类型 {targetType.Name}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 将DataTable数据编码为Excel格式的Byte[]数组
    /// </summary>
    public async Task<byte[]> DataTableToExcelByteAsync(DataTable dataTable)
    {
        // Writes no column-name row and writes captions instead, so the header row shows the
        // Display names set by ListToDataTable.
        return (await DataTableToExcelAsync("MemoryStream", dataTable, "Sheet1", false, true)).ToArray();
    }

    /// <summary>
    /// 规范工作表名：剔除控制字符和 Excel 不允许的字符，去掉首尾空白和单引号，
    /// 并截断到 31 位（不拆开代理对）；结果为空时返回 fallback。
    /// </summary>
    public static string NormalizeSheetName(string sheetName, string fallback = "Sheet1")
    {
        // Example: "  Q1/Q2 [draft]  " is trimmed, loses '/', '[' and ']', and becomes "Q1Q2
        // draft". A null name falls through to the fallback.
        var rawName = (sheetName ?? string.Empty).Trim();
        if (rawName.Length == 0) return fallback;
        var sanitized = new StringBuilder(rawName.Length);
        foreach (var character in rawName)
            if (!char.IsControl(character) && Array.IndexOf(InvalidSheetNameChars, character) < 0)
                sanitized.Append(character);
        // Trims again because removing characters can leave spaces or apostrophes at the ends.
        var name = sanitized.ToString().Trim().Trim('\'');
        if (name.Length == 0) return fallback;
        if (name.Length > MaxSheetNameLength)
        {
            var length = MaxSheetNameLength;
            // If the 31st character is the first half of a surrogate pair, a cut at 31 would
            // orphan it, so the cut moves to 30.
            if (char.IsHighSurrogate(name[length - 1])) length--;
            name = name[..length].TrimEnd();
        }

        // Trailing spaces left by the cut are removed; if nothing remains, the fallback is
        // returned.
        return name.Length > 0 ? name : fallback;
    }

    /// <summary>
    /// Builds an import template as bytes: a header row styled per column, data from row 2,
    /// borders, a frozen header, a filter and validations. A row shorter than the column list
    /// leaves the missing cells blank, extra values are ignored, and null or empty values leave the
    /// cell untouched.
    /// </summary>
    public byte[] WriteExcel(string sheetName, IReadOnlyList<ExcelColumnDefinition> columns,
        IReadOnlyList<IReadOnlyList<string>> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(NormalizeSheetName(sheetName));
        sheet.RowHeight = 20;
        sheet.ColumnWidth = 20;
        sheet.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.Style.Alignment.WrapText = true;
        if (columns.Count > 0)
            sheet.Columns(1, columns.Count).Style.NumberFormat.Format = "@";

        for (var index = 0; index < columns.Count; index++)
        {
            var headerCell = sheet.Cell(1, index + 1);
            headerCell.Value = columns[index].Header;
            // Note columns are grey and never get required or lookup styling, even if those flags
            // are set.
            if (columns[index].IsNote)
                headerCell.Style.Font.FontColor = XLColor.Gray;
            else
            {
                if (columns[index].IsLookup) headerCell.Style.Fill.BackgroundColor = LookupColumnHeaderColor;
                // A column that is both a lookup and required gets both the fill and the red font.
                if (columns[index].Required) headerCell.Style.Font.FontColor = XLColor.Red;
            }
        }

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var values = rows[rowIndex];
            for (var colIndex = 0; colIndex < columns.Count; colIndex++)
            {
                var value = colIndex < values.Count ? values[colIndex] : null;
                if (!string.IsNullOrEmpty(value))
                {
                    var cell = sheet.Cell(rowIndex + 2, colIndex + 1);
                    cell.Value = value;
                    if (columns[colIndex].IsNote) cell.Style.Font.FontColor = XLColor.Gray;
                }
            }
        }

        if (columns.Count > 0)
        {
            // With no rows this is row 1, so the border and filter cover the header alone.
            var lastRow = Math.Max(1, rows.Count + 1);
            var borderRange = sheet.Range(1, 1, lastRow, columns.Count);
            borderRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            borderRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            sheet.SheetView.FreezeRows(1);

            // 筛选范围不包含末尾的说明列（至少保留第一列）。
            var lastUsedColumn = columns.Count;
            // Example: for columns Name, Age and Note with Note marked IsNote, the filter covers
            // only A:B. If every column is a note, column A is still kept.
            while (lastUsedColumn > 1 && columns[lastUsedColumn - 1].IsNote)
                lastUsedColumn--;
            sheet.Range(1, 1, lastRow, lastUsedColumn).SetAutoFilter();

            // Runs last so the validation ranges are built from the final lastRow.
            ApplyValidations(sheet, columns, lastRow);
        }

        using var output = new MemoryStream();
        workbook.SaveAs(output);
        return output.ToArray();
    }

    /// <summary>
    /// 读取第一张工作表：第一行为列头，之后每个非空行按列头转成文本字典。
    /// </summary>
    public ExcelReadResult ReadExcel(byte[] excelBytes)
    {
        if (excelBytes == null || excelBytes.Length <= 0)
            throw new ArgumentException("Excel 文件内容为空", nameof(excelBytes));

        using var input = new MemoryStream(excelBytes);
        using var workbook = new XLWorkbook(input);
        var sheet = workbook.Worksheets.FirstOrDefault() ??
                    throw new ArgumentException("Excel 里没有工作表", nameof(excelBytes));
        var result = new ExcelReadResult();
        // Bounds come from the last used row and column counted from A1, so leading blank rows or
        // columns still fall inside the loops.
        var rows = sheet.LastRowUsed()?.RowNumber() ?? 0;
        var columns = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        if (rows < 1 || columns < 1) return result;

        var headers = new List<(int index, string name)>();
        for (var column = 1; column <= columns; column++)
        {
            // Blank header cells are skipped, so their columns are never read. result.Headers
            // keeps only the non-empty names, in sheet order.
            var header = NormalizeHeader(sheet.Cell(1, column).GetFormattedString());
            if (header.Length == 0) continue;
            headers.Add((column, header));
            result.Headers.Add(header);
        }

        for (var row = 2; row <= rows; row++)
        {
            // Keys ignore case. Headers that repeat or differ only in case share one key, and the
            // rightmost column's value wins, while Headers lists each of them.
            var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            var hasAnyText = false;
            foreach (var (index, name) in headers)
            {
                var value = CellText(sheet.Cell(row, index));
                values[name] = value;
                // A row of only blanks or whitespace is dropped, but RowNo keeps the real sheet
                // row, so results can point users at the right line.
                hasAnyText |= !string.IsNullOrWhiteSpace(value);
            }

            if (hasAnyText) result.Rows.Add(new ExcelReadRow { RowNo = row, Values = values });
        }

        return result;
    }

    /// <summary>
    /// 按 DTO 上的 [Import] 特性构建导入模板的列定义。
    /// </summary>
    public static IReadOnlyList<ExcelColumnDefinition> BuildColumns<TDto>() where TDto : class =>
        BuildColumnInfos<TDto>().Select(x => x.Column).ToList();

    /// <summary>
    /// Turns each item into one text per [Import] column through ToCellText, then hands the result
    /// to the non-generic WriteExcel. BuildColumnInfos throws when T has no [Import] property.
    /// </summary>
    public byte[] WriteExcel<T>(string sheetName, IReadOnlyList<T> items, string? noteColumnHeader = null,
        string? noteText = null) where T : class
    {
        var columnInfos = BuildColumnInfos<T>();
        var columns = columnInfos.Select(x => x.Column).ToList();
        var data = new List<IReadOnlyList<string>>();
        foreach (var item in items)
            data.Add(columnInfos.Select(x => ToCellText(x.Property.GetValue(item))).ToList());

        // The note column is added even when items is empty, which gives a header-only column;
        // every row gets the same text.
        if (!string.IsNullOrWhiteSpace(noteText))
        {
            // 末尾追加说明列，每行都带上同一段说明文字
            columns.Add(new ExcelColumnDefinition
            {
                Header = string.IsNullOrWhiteSpace(noteColumnHeader) ? DefaultNoteColumnHeader : noteColumnHeader,
                IsNote = true
            });
            for (var r = 0; r < data.Count; r++)
                data[r] = data[r].Concat(new[] { noteText }).ToList();
        }

        return WriteExcel(sheetName, columns, data);
    }

    private static void ApplyValidations(IXLWorksheet worksheet,
        IReadOnlyList<ExcelColumnDefinition> columns, int lastRow)
    {
        var validatedLastRow = Math.Max(lastRow, ValidationRowSpan);
        for (var index = 0; index < columns.Count; index++)
        {
            var column = columns[index];
            if (column.IsNote) continue;
            // Columns with neither options nor an input hint get no validation at all.
            var hasList = column.AllowedValues is { Count: > 0 };
            var hasInputHint = !string.IsNullOrWhiteSpace(column.InputTitle) ||
                               !string.IsNullOrWhiteSpace(column.InputMessage);
            if (!hasList && !hasInputHint) continue;

            try
            {
                var range = worksheet.Range(2, index + 1, validatedLastRow, index + 1);
                var validation = range.CreateDataValidation();
                // AllowBlank decides whether empty cells pass the rule.
                validation.IgnoreBlanks = column.AllowBlank;
                // Custom("TRUE") sets a rule that accepts anything, so hint-only columns show
                // their message without limiting input. When options exist, List below replaces
                // this rule.
                validation.Custom("TRUE");
                if (hasInputHint)
                {
                    validation.ShowInputMessage = true;
                    // The title falls back to the header and is cut to 32 characters; the message
                    // is cut to 255.
                    validation.InputTitle = TruncateText(string.IsNullOrWhiteSpace(column.InputTitle)
                        ? column.Header
                        : column.InputTitle!, 32);
                    validation.InputMessage =
                        TruncateText(column.InputMessage ?? string.Empty, InlineListMaxLength);
                }

                if (hasList)
                {
                    var allowedValues = column.AllowedValues!;
                    validation.ShowErrorMessage = true;
                    // Stop style rejects values outside the list rather than only warning, which
                    // is what the note text tells users.
                    validation.ErrorStyle = XLErrorStyle.Stop;
                    validation.ErrorTitle = TruncateText(
                        string.IsNullOrWhiteSpace(column.ErrorTitle) ? "输入不符合要求" : column.ErrorTitle!, 32);
                    validation.ErrorMessage = TruncateText(
                        string.IsNullOrWhiteSpace(column.ErrorMessage) ? "请从下拉列表中选择" : column.ErrorMessage!,
                        InlineListMaxLength);
                    // Example: options A, B and C become the literal list "A,B,C". A list whose
                    // joined text passes 255 characters goes to the hidden sheet instead.
                    var joined = string.Join(",", allowedValues);
                    // 逗号拼出来的内联列表要是踩上“逗号恰好是候选值自身的一部分”就会错位
                    // （Excel 没有更丰富的下拉列表格式），所以内联之前先扫一遍有没有候选值自己带逗号。
                    if (joined.Length <= InlineListMaxLength && allowedValues.All(value => !value.Contains(',')))
                        validation.List($"\"{joined}\"");
                    else
                        validation.List(BuildOptionListRange(worksheet, allowedValues));
                }
            }
            catch
            {
                // 一旦下拉设置失败也不要影响导出主流程，模板照样能正常带字段出去
            }
        }
    }

    /// <summary>
    /// Reuses the helper sheet if it exists, keeps it hidden, and writes the options down the first
    /// column whose row 1 is empty, so each long list gets its own column. Example: the second long
    /// list in a workbook lands in column B, rows 1 to n.
    /// </summary>
    private static IXLRange BuildOptionListRange(IXLWorksheet worksheet, IReadOnlyList<string> values)
    {
        var workbook = worksheet.Workbook;
        var sheet = workbook.Worksheets.FirstOrDefault(x => x.Name == ListSheetName) ??
                    workbook.Worksheets.Add(ListSheetName);
        if (sheet.Visibility != XLWorksheetVisibility.Hidden) sheet.Hide();

        var column = 1;
        while (!sheet.Cell(1, column).IsEmpty()) column++;
        for (var rowIndex = 0; rowIndex < values.Count; rowIndex++)
            sheet.Cell(rowIndex + 1, column).Value = values[rowIndex];

        // Returns a one-column range sized exactly to the list, so the dropdown shows no trailing
        // blanks.
        return sheet.Range(1, column, values.Count, column);
    }

    private static string? TruncateText(string? text, int maxLength)
    {
        // Null and short text come back unchanged; longer text is cut to its first maxLength
        // characters.
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength) return text;
        return text[..maxLength];
    }

    /// <summary>
    /// 按属性级的 [Import] 特性构建列定义：只取可读、无索引参数的公共实例属性，
    /// 按 Order（0 排到最后）再按声明顺序排序。没有任何 [Import] 列时抛异常。
    /// </summary>
    private static List<(PropertyInfo Property, ExcelColumnDefinition Column)>
        BuildColumnInfos<TDto>() where TDto : class
    {
        // Index is taken after the readable, non-indexer filter but before the [Import] filter,
        // and serves only as a tiebreak in GetProperties order. AllowImport false excludes a
        // property even when it has [Import]. Header comes from the Display name or the property
        // name, Required from [Required], and the rest straight from the attribute.
        var result = typeof(TDto)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .Select((property, index) => new
            {
                Import = property.GetCustomAttribute<ImportAttribute>(),
                Index = index,
                Property = property
            })
            .Where(x => x.Import is { AllowImport: true })
            .Select(x => new
            {
                Order = x.Import!.Order == 0 ? int.MaxValue : x.Import.Order,
                x.Index,
                x.Property,
                Column = new ExcelColumnDefinition
                {
                    Header = x.Property.GetCustomAttribute<DisplayAttribute>()?.Name ?? x.Property.Name,
                    Required = x.Property.GetCustomAttribute<RequiredAttribute>() != null,
                    IsLookup = x.Import!.IsLookup,
                    InputTitle = x.Import.InputTitle,
                    InputMessage = x.Import.InputMessage,
                    AllowedValues = x.Import.AllowedValues,
                    ErrorTitle = x.Import.ErrorTitle,
                    ErrorMessage = x.Import.ErrorMessage,
                    AllowBlank = x.Import.AllowBlank
                }
            })
            .OrderBy(x => x.Order)
            .ThenBy(x => x.Index)
            .Select(x => (x.Property, x.Column))
            .ToList();
        if (result.Count == 0)
            throw new InvalidOperationException(
                $"导入模板列定义为空：{typeof(TDto).FullName} 上没有任何 [Import] 特性。" +
                "导入 DTO 必须用 [Import]（Header/Order/InputTitle/InputMessage…）声明列，[Export] 不再兼容。");
        return result;
    }

    /// <summary>
    /// Produces the same text that CellText reads back, using the invariant culture so the output
    /// does not depend on the server's locale.
    /// </summary>
    private static string? ToCellText(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case DateTime dateTime:
                return dateTime.TimeOfDay == TimeSpan.Zero
                    ? dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            case bool b:
                return b ? "是" : "否";
            // Whole doubles below 1e15 print without decimals, so 3.0 gives "3" and 2.5 gives
            // "2.5". Values of 1e15 or more keep double form, which also keeps the long cast in
            // range.
            case double d when d != Math.Floor(d) || Math.Abs(d) >= 1e15:
                return d.ToString(CultureInfo.InvariantCulture);
            case double d:
                return ((long)d).ToString(CultureInfo.InvariantCulture);
            case float f:
                return f.ToString(CultureInfo.InvariantCulture);
            case decimal m:
                return m.ToString(CultureInfo.InvariantCulture);
        }

        // Other types, such as int, enums or Guid, use ToString. Text that trims to empty becomes
        // null, so WriteExcel leaves that cell blank.
        var text = value.ToString()?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static string NormalizeHeader(string? header) => (header ?? string.Empty).Trim();

    /// <summary>
    /// Mirrors ToCellText for values read from cells: midnight dates become date-only text,
    /// booleans become 是/否, and whole numbers below 1e15 lose their decimals.
    /// </summary>
    private static string? CellText(IXLCell cell)
    {
        if (cell.IsEmpty()) return null;
        var value = cell.Value;
        if (value.IsDateTime)
        {
            var dateTime = value.GetDateTime();
            return dateTime.TimeOfDay == TimeSpan.Zero
                ? dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        if (value.IsBoolean) return value.GetBoolean() ? "是" : "否";

        if (value.IsNumber)
        {
            var number = value.GetNumber();
            return number != Math.Floor(number) || Math.Abs(number) >= 1e15
                ? number.ToString(CultureInfo.InvariantCulture)
                : ((long)number).ToString(CultureInfo.InvariantCulture);
        }

        // GetFormattedString applies the cell's number format, so other cells come back as
        // displayed, trimmed, with empty text as null.
        var text = cell.GetFormattedString()?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
