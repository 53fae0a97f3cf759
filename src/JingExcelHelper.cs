/*
 * Reads the first worksheet of an Excel workbook, given as bytes, into a list of TItem objects.
 * Header cells are matched to properties by Display name or by property name, which gives a map
 * from column index to setter. Every data row below then gets a new TItem, and each mapped cell is
 * converted and assigned to its property. Rows with no non-blank mapped cell are dropped, and each
 * kept item carries its 1-based sheet row number so callers can report errors against the sheet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using NPOI.SS.UserModel;
using Volo.Abp;

namespace Oblalix.Web.Foundation;

public class JingExcelHelper<TItem> where TItem : class, new()
{
    /// <summary>
    /// Passed to GetProperties to choose the public instance properties that can become importable
    /// columns.
    /// </summary>
    private static readonly BindingFlags PropertyBindFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.SetProperty;

    /// <summary>
    /// The helper has no mutable fields and each call builds its own lookup dictionaries, so one
    /// shared instance serves every call.
    /// </summary>
    public static readonly JingExcelHelper<TItem> Instance = new();

    public virtual List<TItem> GetItems(byte[] bytes, int headRowIndex = 0, int startRowIndex = 1)
    {
        return GetItemsWithRowNo(bytes, headRowIndex, startRowIndex).Select(x => x.Item).ToList();
    }

    public virtual List<(int RowNo, TItem Item)> GetItemsWithRowNo(byte[] bytes, int headRowIndex = 0, int startRowIndex = 1)
    {
        if (bytes == null || bytes.Length == 0)
        {
            throw new ArgumentException("输入的字节数组不能为空或空值。", nameof(bytes));
        }

        using var memoryStream = new MemoryStream(bytes);
        var workbook = WorkbookFactory.Create(memoryStream);
        var sheet = workbook.GetSheetAt(0);
        if (sheet == null)
        {
            throw new UserFriendlyException("Excel 文件中未找到有效的工作表。");
        }

        // 获取表头行（默认为第0行）
        var headRow = sheet.GetRow(headRowIndex);  // 行数从0开始
        if (headRow == null)
        {
            throw new UserFriendlyException($"未找到表头行，索引: {headRowIndex}。");
        }

        // Headers that match no property, and properties with no matching header, are left out of
        // this map.
        var columnSetterDict = InitPropertySetterBasedOnColIndexDict(headRow);

        // The highest mapped column bounds the per-row scan. It is -1 when no header matched, so
        // the inner loop never runs, no row counts as meaningful and the result is empty.
        var maxIndex = columnSetterDict.Keys.DefaultIfEmpty(-1).Max();
        var result = new List<(int RowNo, TItem Item)>();
        // startRowIndex is independent of headRowIndex. With the defaults, headers come from row 0
        // and data from row 1 through LastRowNum inclusive.
        for (var rowIndex = startRowIndex; rowIndex <= sheet.LastRowNum; rowIndex++)
        {
            var row = sheet.GetRow(rowIndex);
            if (row is null)
            {
                continue;
            }

            var item = new TItem();
            var hasMeaningfulValue = false;
            for (var colIndex = 0; colIndex <= maxIndex; colIndex++)
            {
                if (columnSetterDict.TryGetValue(colIndex, out var setProperty))
                {
                    var cell = row.GetCell(colIndex);
                    if (cell is null)
                    {
                        continue;
                    }
                    // Blankness is checked before the setter runs. A row whose mapped cells are
                    // all missing, blank or whitespace-only strings is dropped, while a numeric 0
                    // or FALSE still keeps the row.
                    if (!hasMeaningfulValue && !IsBlankCell(cell))
                    {
                        hasMeaningfulValue = true;
                    }
                    try
                    {
                        setProperty(item, cell);
                    }
                    catch (Exception ex)
                    {
                        // Row and column are 0-based indexes here, unlike the 1-based RowNo that
                        // is returned.
                        throw new UserFriendlyException($"处理单元格时发生错误。行索引: {rowIndex}, 列索引: {colIndex}, 错误信息: {ex.Message}");
                    }
                }
            }

            if (hasMeaningfulValue)
            {
                // rowIndex 1 becomes RowNo 2, the 1-based number that
                // MyExcelHelper.AddErrorMessage expects.
                result.Add((rowIndex + 1, item));
            }
        }

        return result;
    }

    protected virtual bool IsBlankCell(ICell cell)
    {
        if (cell is null)
        {
            return true;
        }

        // Formula cells always count as non-blank here, even when their cached result is empty.
        return cell.CellType switch
        {
            CellType.String => string.IsNullOrWhiteSpace(cell.StringCellValue),
            CellType.Blank => true,
            _ => false,
        };
    }

    protected virtual Dictionary<int, Action<TItem, ICell>> InitPropertySetterBasedOnColIndexDict(IRow headRow)
    {
        if (headRow is null)
        {
            throw new ArgumentNullException(nameof(headRow), "表头行不能为空。");
        }

        var columnDict = InitPropertySetterBasedOnNameDict();

        var headIndexDict = new Dictionary<int, Action<TItem, ICell>>();

        for (var columnIndex = 0; columnIndex < headRow.LastCellNum; columnIndex++)  // LastCellNum 是从1开始的
        {
            var cell = headRow.GetCell(columnIndex);
            // Header text goes through GetCellValue, so it is trimmed and a numeric header such as
            // 5 becomes "5". Matching is then exact and case-sensitive.
            var cellName = cell == null ? null : GetCellValue(cell)?.ToString();
            if (!string.IsNullOrWhiteSpace(cellName))
            {
                if (columnDict.TryGetValue(cellName, out var setProperty))
                {
                    // If two header cells carry the same name, both columns get the same setter,
                    // and the later column's value is the one left on the item.
                    headIndexDict[columnIndex] = setProperty;
                }

            }
        }

        return headIndexDict;
    }

    protected virtual Dictionary<string, Action<TItem, ICell>> InitPropertySetterBasedOnNameDict()
    {
        var result = new Dictionary<string, Action<TItem, ICell>>();
        var properties = typeof(TItem).GetProperties(PropertyBindFlags);
        foreach (var property in properties)
        {
            var displayAttribute = property.GetCustomAttribute<DisplayAttribute>(false);
            var cellHeadName = displayAttribute?.Name;
            if (string.IsNullOrWhiteSpace(cellHeadName))
            {
                cellHeadName = property.Name;
            }
            // Indexer assignment means two properties that resolve to the same header name do not
            // throw; the later one in reflection order replaces the earlier one.
            result[cellHeadName] = GetPropertySetterBasedOnCell(property);
        }

        return result;
    }

    protected virtual Action<TItem, ICell> GetPropertySetterBasedOnCell(PropertyInfo propertyInfo)
    {
        if (propertyInfo == null)
        {
            throw new ArgumentNullException(nameof(propertyInfo), "属性信息不能为空。");
        }

        var isNullable = propertyInfo.PropertyType.IsGenericType && propertyInfo.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>);
        var targetType = isNullable ? Nullable.GetUnderlyingType(propertyInfo.PropertyType) : propertyInfo.PropertyType;

        if (targetType == null)
        {
            throw new InvalidOperationException($"无法确定属性 {propertyInfo.Name} 的目标类型。");
        }

        return (item, cell) =>
        {
            try
            {
                var cellValue = GetCellValue(cell);
                if (cellValue == null)
                {
                    // A null value clears only nullable properties; a non-nullable property keeps
                    // whatever new TItem() gave it.
                    if (isNullable)
                    {
                        propertyInfo.SetValue(item, null);
                    }

                    return;
                }

                // 日期单元格按数值存储，转 DateTime 时按日期读取
                var value = targetType == typeof(DateTime) && cellValue is double ? cell.DateCellValue : Convert.ChangeType(cellValue, targetType);
                // Non-date values come from Convert.ChangeType, so numeric 2.0 into an int gives 2
                // and the string "12" gives 12. A failure is wrapped with the property name here,
                // then wrapped again by the caller with the row and column.
                propertyInfo.SetValue(item, value);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"设置属性 {propertyInfo.Name} 时发生错误。单元格值: {cell}, 错误信息: {ex.Message}", ex);
            }
        };
    }

    protected virtual object? GetCellValue(ICell cell, CellType? cellType = null)
    {
        // An explicit cellType lets a formula cell recurse once on its cached result type. Error,
        // blank and other types give null, as do whitespace-only strings.
        return (cellType ?? cell.CellType) switch
        {
            CellType.Boolean => cell.BooleanCellValue,
            CellType.Numeric => cell.NumericCellValue,
            CellType.String => string.IsNullOrWhiteSpace(cell.StringCellValue) ? null : cell.StringCellValue.Trim(),
            CellType.Formula => GetCellValue(cell, cell.CachedFormulaResultType),
            _ => null,
        };
    }
}
