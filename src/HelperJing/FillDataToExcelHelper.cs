/*
 * Fills rows of data objects into an existing Excel template and returns the filled workbook as a
 * new stream. The template is copied into memory and opened with NPOI. Each sheet whose name
 * matches a request is filled; a single unnamed request fills the active sheet. For each sheet,
 * properties of the first data object that carry a Display name are matched to header cells, with
 * whitespace removed from both sides. Rows from the start row down are shifted to make room, and
 * one row per object is created, with cells styled from an optional template row. The written
 * bytes pass through ExcelThemeNormalizer before they are returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using NPOI.SS.UserModel;
using System.Text.RegularExpressions;

namespace Oblalix.Web.Foundation.HelperJing;

/// <summary>
/// 填充表格数据
/// </summary>
public class FillDataToExcelHelper
{
    /// <summary>
    /// One sheet's fill request; the row indexes are zero-based NPOI row numbers and are checked
    /// against the sheet in FillDataToSheet.
    /// </summary>
    public class SheetFillDataInfo
    {
        /// <summary>
        /// 工作表名称
        /// </summary>
        public string? SheetName { get; set; }

        /// <summary>
        /// 标题行
        /// </summary>
        public short HeadRowIndex { get; set; }

        /// <summary>
        /// 样式模板行
        /// </summary>
        public short? SrcRowIndex { get; set; }

        /// <summary>
        /// 填充起始行
        /// </summary>
        public short StartRowIndex { get; set; }

        /// <summary>
        /// 填充数据
        /// </summary>
        public object[] FillDatas { get; set; } = null!;

        /// <summary>
        /// 属性过滤
        /// </summary>
        public Func<PropertyInfo, bool>? PropertyFilter { get; set; }
    }

    /// <summary>
    /// Mapping for one header cell, built once per sheet and reused for every data row;
    /// PropertyInfo stays null for columns with no matching or allowed property, and those columns
    /// still get styled empty cells.
    /// </summary>
    protected class ColFillDataInfo
    {
        /// <summary>
        /// 列起始索引
        /// </summary>
        public short Index { get; set; }

        public ICell Head { get; set; } = null!;

        /// <summary>
        /// 列模板源数据
        /// </summary>
        public ICell? Src { get; set; }

        /// <summary>
        /// 属性
        /// </summary>
        public PropertyInfo? PropertyInfo { get; set; }
    }

    /// <summary>
    /// Public instance and static properties are read; a static property ignores the target passed
    /// to GetValue, so it gives the same value on every row.
    /// </summary>
    protected static readonly BindingFlags PropertyBindFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty;

    /// <summary>
    /// Shared instance that the static FillAsync overloads call into.
    /// </summary>
    public static readonly FillDataToExcelHelper Instance = new FillDataToExcelHelper();

    public static Task<Stream> FillAsync(Stream srcStream, object[] fillDatas, short headRowIndex = 0, Func<PropertyInfo, bool>? propertyFilter = null)
    {
        return Instance.FillDataAsync(srcStream, fillDatas, headRowIndex, propertyFilter);
    }

    /// <summary>
    /// 填充多个表格的数据
    /// </summary>
    /// <param name="srcStream"></param>
    /// <param name="sheetFillDataInfos"></param>
    /// <returns></returns>
    public static Task<Stream> FillAsync(Stream srcStream, params SheetFillDataInfo[] sheetFillDataInfos)
    {
        return Instance.FillDataAsync(srcStream, sheetFillDataInfos);
    }

    /// <summary>
    /// 填充系列数据
    /// </summary>
    /// <param name="srcStream">excel流</param>
    /// <param name="fillDatas">每行数据的对象数组</param>
    /// <param name="headRowIndex">列头行的索引，通过列头比较属性。填充活动表格</param>
    public Task<Stream> FillDataAsync(Stream srcStream, object[] fillDatas, short headRowIndex = 0, Func<PropertyInfo, bool>? propertyFilter = null)
    {
        // Wraps the arguments as a single request with no sheet name and no template row, so the
        // active sheet is filled just below the header; e.g. header 0 gives start 1, which
        // FillDataToSheet accepts only if the sheet already has a row at index 1 or later.
        return FillDataAsync(
            srcStream,
            new SheetFillDataInfo
            {
                HeadRowIndex = headRowIndex,
                StartRowIndex = (short)(headRowIndex + 1),
                FillDatas = fillDatas,
                PropertyFilter = propertyFilter
            });
    }

    /// <summary>
    /// 根据SheetName匹配多张表格填充
    /// </summary>
    /// <param name="srcStream"></param>
    /// <param name="sheetFillDataInfos"></param>
    /// <returns></returns>
    public async Task<Stream> FillDataAsync(Stream srcStream, params SheetFillDataInfo[] sheetFillDataInfos)
    {
        //读到内存流
        var srcMemoryStream = new MemoryStream();
        // Copies from the source stream's current position with a 1 MiB buffer; the source stream
        // is left open for the caller.
        await srcStream.CopyToAsync(srcMemoryStream, 1048576);
        // Rewinds the copy so NPOI reads the template from its first byte.
        srcMemoryStream.Seek(0, SeekOrigin.Begin);

        var workbook = WorkbookFactory.Create(srcMemoryStream);
        FillDataToWorkbook(workbook, sheetFillDataInfos);
        var destMemoryStream = new MemoryStream();
        // Passing true asks NPOI to leave destMemoryStream open after writing.
        workbook.Write(destMemoryStream, true);
        // The returned stream wraps the normalized bytes and starts at position 0, ready to read.
        return new MemoryStream(ExcelThemeNormalizer.Normalize(destMemoryStream.ToArray()));
    }

    /// <summary>
    /// 向Workbook填充数据
    /// </summary>
    /// <param name="workbook"></param>
    /// <param name="sheetFillDataInfos"></param>
    protected virtual void FillDataToWorkbook(IWorkbook workbook, SheetFillDataInfo[] sheetFillDataInfos)
    {
        // A null or empty request array leaves the workbook unchanged, and it is still written
        // out.
        if (sheetFillDataInfos != null && sheetFillDataInfos.Any())
        {
            //根据名称匹配[如没指定名称，匹配活动表格]
            Dictionary<string, SheetFillDataInfo> sheetMap;
            // Only a lone request with a blank name targets the active sheet; with two or more
            // requests every one needs a distinct name, because ToDictionary throws on a null key
            // and on duplicate keys.
            if (sheetFillDataInfos.Length == 1 && string.IsNullOrWhiteSpace(sheetFillDataInfos[0].SheetName))
            {
                var activeSheetIndex = workbook.ActiveSheetIndex;
                var activeSheetName = workbook.GetSheetName(activeSheetIndex);
                sheetMap = new Dictionary<string, SheetFillDataInfo> { [activeSheetName] = sheetFillDataInfos[0] };
            }
            else
            {
                sheetMap = sheetFillDataInfos.ToDictionary(x => x.SheetName!);
            }

            //遍历所有表格
            for (int sheetIndex = 0; sheetIndex < workbook.NumberOfSheets; sheetIndex++)
            {
                // Sheets with no matching request are left as they are, and requests naming no
                // sheet in the workbook are ignored.
                var sheet = workbook.GetSheetAt(sheetIndex);
                //存在则填充数据
                if (sheetMap.TryGetValue(sheet.SheetName, out var sheetFillDataInfo))
                {
                    FillDataToSheet(sheet, sheetFillDataInfo);
                }
            }
        }
    }

    /// <summary>
    /// 向模板数据填充内容
    /// </summary>
    /// <param name="targetSheet">目标表格</param>
    /// <param name="sheetFillDataInfo"></param>
    protected virtual void FillDataToSheet(ISheet targetSheet, SheetFillDataInfo sheetFillDataInfo)
    {
        if (sheetFillDataInfo.HeadRowIndex < 0 || sheetFillDataInfo.HeadRowIndex > targetSheet.LastRowNum)
        {
            throw new ArgumentOutOfRangeException(nameof(sheetFillDataInfo.HeadRowIndex));
        }

        // SrcRowIndex is optional: a null value makes both comparisons false and passes; a set
        // value must be 1 or more, so row 0 cannot be the template row.
        if (sheetFillDataInfo.SrcRowIndex <= 0 || sheetFillDataInfo.SrcRowIndex > targetSheet.LastRowNum)
        {
            throw new ArgumentOutOfRangeException(nameof(sheetFillDataInfo.SrcRowIndex));
        }

        // StartRowIndex must lie below the header and not past the last existing row, so the sheet
        // needs a row at or after the start; e.g. header 0, start 1 and LastRowNum 0 throws.
        if (sheetFillDataInfo.StartRowIndex <= 0 || sheetFillDataInfo.StartRowIndex <= sheetFillDataInfo.HeadRowIndex || sheetFillDataInfo.StartRowIndex > targetSheet.LastRowNum)
        {
            throw new ArgumentOutOfRangeException(nameof(sheetFillDataInfo.StartRowIndex));
        }

        // Empty data returns before the sheet is touched, so no rows are shifted.
        if (sheetFillDataInfo.FillDatas == null || !sheetFillDataInfo.FillDatas.Any())
        {
            return;
        }

        //数据源属性
        var props = sheetFillDataInfo.FillDatas[0].GetType().GetProperties(PropertyBindFlags);
        var propInfoDic = new Dictionary<string, PropertyInfo>();
        //取带有标题标签的属性
        foreach (var prop in props)
        {
            if (prop.GetCustomAttribute(typeof(DisplayAttribute)) is DisplayAttribute attribute)
            {
                // Display names are normalized like header text, so a Display name of "User Name"
                // matches a header cell holding "User\nName".
                var headName = GetStandardHeadName(attribute.Name);
                // Properties whose Display name is empty are skipped, and when two names normalize
                // to the same text the first property found keeps the column.
                if (!string.IsNullOrEmpty(headName) && !propInfoDic.ContainsKey(headName))
                {
                    propInfoDic.Add(headName, prop);
                }
            }
        }

        //取出列头
        var headRow = targetSheet.GetRow(sheetFillDataInfo.HeadRowIndex);

        //取出源数据行
        var srcRow = sheetFillDataInfo.SrcRowIndex.HasValue ? targetSheet.GetRow(sheetFillDataInfo.SrcRowIndex.Value) : null;

        //列数据属性列表
        var colFillDataInfos = new List<ColFillDataInfo>(headRow.LastCellNum - headRow.FirstCellNum);

        //遍历所有列
        for (short i = headRow.FirstCellNum; i < headRow.LastCellNum; i++)
        {
            //当前列的头
            var head = headRow.GetCell(i);
            if (head == null)
            {
                continue;
            }

            //当前列的源单元格
            var src = srcRow?.GetCell(i);

            var colFillDataInfo = new ColFillDataInfo
            {
                Index = i,
                Head = head,
                Src = src
            };

            //根据列头取出属性
            var name = GetStandardHeadName(head.CellType == CellType.Numeric ? head.NumericCellValue.ToString() : head.StringCellValue);
            if (propInfoDic.TryGetValue(name, out var prop))
            {
                // The filter works as an exclusion: a property is mapped only when there is no
                // filter or the filter returns false, so returning true leaves that column empty.
                if (sheetFillDataInfo.PropertyFilter == null || !sheetFillDataInfo.PropertyFilter(prop))
                {
                    colFillDataInfo.PropertyInfo = prop;
                }
            }

            // Columns without a property are still kept, so FillDataToRow creates a cell there
            // carrying the template style.
            colFillDataInfos.Add(colFillDataInfo);
        }

        //需要插入行的数量
        var needInsertRowCount = sheetFillDataInfo.FillDatas.Length;

        // The count is always above zero here because empty data returned earlier. ShiftRows moves
        // rows from StartRowIndex through the last row down by the item count, keeping row
        // heights; e.g. start 1 with 3 items moves row 1 to row 4.
        if (needInsertRowCount != 0)
        {
            //插入行
            targetSheet.ShiftRows(
                sheetFillDataInfo.StartRowIndex,
                targetSheet.LastRowNum,
                sheetFillDataInfo.FillDatas.Length,
                true,
                false);
        }

        var colsArray = colFillDataInfos.ToArray();

        // Items are filled in array order, one row each: items 0..n-1 go to rows
        // StartRowIndex..StartRowIndex+n-1, inside the gap the shift opened.
        var rowIndex = sheetFillDataInfo.StartRowIndex;
        foreach (var fillData in sheetFillDataInfo.FillDatas)
        {
            var targetRow = targetSheet.CreateRow(rowIndex);
            // When a template row is given, each fill row takes its height and row style (if it has one).
            if (srcRow != null)
            {
                targetRow.Height = srcRow.Height;
                if (srcRow.RowStyle != null) targetRow.RowStyle = srcRow.RowStyle;
            }

            // The same column array serves every row, so header matching happens once per sheet.
            FillDataToRow(targetRow, colsArray, fillData);

            rowIndex++;
        }
    }

    /// <summary>
    /// 填充一行数据
    /// </summary>
    /// <param name="targetRow">目标行</param>
    /// <param name="colFillDataInfos">列填充数组</param>
    /// <param name="fillData">数据</param>
    protected virtual void FillDataToRow(IRow targetRow, ColFillDataInfo[] colFillDataInfos, object fillData)
    {
        //遍历所有列
        foreach (var colFillDataInfo in colFillDataInfos)
        {
            // Cells use the header cell's own column index, so data lines up under its header even
            // when header cells have gaps.
            var cell = targetRow.CreateCell(colFillDataInfo.Index);
            if (colFillDataInfo.Src != null)
            {
                cell.CellStyle = colFillDataInfo.Src.CellStyle;
                // Style and type come from the template cell in the same column; without one the
                // cell keeps NPOI defaults.
                cell.SetCellType(colFillDataInfo.Src.CellType);
            }

            if (colFillDataInfo.PropertyInfo != null)
            {
                // Values are written as text through ToString under the current culture, with null
                // as an empty string, so the cell ends up a string cell even when the template
                // column was numeric.
                cell.SetCellValue(colFillDataInfo.PropertyInfo.GetValue(fillData)?.ToString() ?? string.Empty);
            }
        }
    }

    protected string GetStandardHeadName(string? name)
    {
        // Strips every whitespace character, not only those at the ends; null becomes empty text,
        // which never matches because empty Display names are skipped.
        return name == null ? string.Empty : Regex.Replace(name, @"[\r\n\t\s]", string.Empty);
    }
}
