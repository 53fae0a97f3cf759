/*
 * Writes error messages into a new column appended after the header of the first worksheet and
 * returns the re-serialized workbook, passed through ExcelThemeNormalizer.Normalize. Row numbers
 * are 1-based sheet rows, the same numbers JingExcelHelper.GetItemsWithRowNo returns, so import
 * failures can be written back beside their rows. One mode annotates the sheet in place. The other
 * also deletes every data row without a message, leaving only the header area and the failed rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using Volo.Abp;

namespace Oblalix.Web.Foundation;

public class MyExcelHelper
{
    public static readonly MyExcelHelper Instance = new();

    public virtual byte[] AddErrorMessage(byte[] workbookBytes, IEnumerable<string> errorMessages, int headRowIndex = 0, int startRowIndex = 1)
    {
        if (errorMessages == null)
        {
            throw new UserFriendlyException("错误提示不能为空!");
        }

        // Messages map to consecutive data rows: with startRowIndex 1, the first message goes to
        // row number 2 (index 1), the second to row number 3, and so on.
        var errorMessageByRowNo = errorMessages
            .Select((message, index) => (RowNo: startRowIndex + index + 1, Message: message))
            .ToDictionary(x => x.RowNo, x => x.Message);

        return AddErrorMessage(workbookBytes, errorMessageByRowNo, headRowIndex);
    }

    public virtual byte[] AddErrorMessage(byte[] workbookBytes, IReadOnlyDictionary<int, string> errorMessageByRowNo, int headRowIndex = 0)
    {
        if (workbookBytes == null)
        {
            throw new UserFriendlyException("导入原数据不能为空!");
        }

        if (errorMessageByRowNo == null)
        {
            throw new UserFriendlyException("错误提示不能为空!");
        }

        using var memoryStream = new MemoryStream(workbookBytes);
        var workbook = WorkbookFactory.Create(memoryStream);

        var sheet = workbook.GetSheetAt(0);
        if (sheet == null)
        {
            throw new UserFriendlyException("Excel工作表不存在。");
        }

        var headerRow = sheet.GetRow(headRowIndex);
        if (headerRow == null)
        {
            throw new UserFriendlyException($"Excel表头行(headRowIndex={headRowIndex})不存在。");
        }

        // LastCellNum is one past the last header cell, so a header spanning columns 0 to 4 gets
        // the message column at 5. Every data row uses that same index.
        var newColumnIndex = headerRow.LastCellNum;
        headerRow.CreateCell(newColumnIndex, CellType.String).SetCellValue("错误原因");

        foreach (var (rowNo, message) in errorMessageByRowNo)
        {
            // NPOI 使用 0 基索引，interface rowNo 从 1 基
            var rowIndex = rowNo - 1;
            // A row number of 0 or below has no sheet row, so it is skipped rather than raising an
            // error.
            if (rowIndex < 0)  // 不在 Excel 数据范围内的行，跳过
            {
                continue;
            }

            var excelRow = sheet.GetRow(rowIndex);
            if (excelRow == null)
            {
                // rowIndex 是从 0 开始计数
                // 无数据行，创建新行
                excelRow = sheet.CreateRow(rowIndex);
            }
            excelRow.CreateCell(newColumnIndex, CellType.String).SetCellValue(message ?? string.Empty);
        }

        using var outputStream = new MemoryStream();
        // The whole workbook is written to a fresh stream, and that stream's buffer is what gets
        // normalized and returned.
        workbook.Write(outputStream, leaveOpen: true);
        return ExcelThemeNormalizer.Normalize(outputStream.ToArray());
    }

    public virtual byte[] AddErrorMessageForFailedRowsOnly(
        byte[] workbookBytes,
        IReadOnlyDictionary<int, string> errorMessageByRowNo,
        int headRowIndex = 0)
    {
        if (workbookBytes == null)
        {
            throw new UserFriendlyException("导入原数据不能为空!");
        }

        if (errorMessageByRowNo == null)
        {
            throw new UserFriendlyException("错误提示不能为空!");
        }

        using var memoryStream = new MemoryStream(workbookBytes);
        var workbook = WorkbookFactory.Create(memoryStream);
        var sheet = workbook.GetSheetAt(0);
        if (sheet == null)
        {
            throw new UserFriendlyException("Excel工作表不存在。");
        }

        var headerRow = sheet.GetRow(headRowIndex);
        if (headerRow == null)
        {
            throw new UserFriendlyException($"Excel表头行(headRowIndex={headRowIndex})不存在。");
        }

        var messageColumnIndex = headerRow.LastCellNum;
        headerRow.CreateCell(messageColumnIndex, CellType.String).SetCellValue("错误原因");

        var failedRowIndexes = new HashSet<int>();
        foreach (var (rowNo, message) in errorMessageByRowNo)
        {
            var rowIndex = rowNo - 1;
            // Messages for the header row or any row above it are ignored, so those rows are
            // neither annotated nor protected from deletion.
            if (rowIndex <= headRowIndex)
            {
                continue;
            }

            failedRowIndexes.Add(rowIndex);
            var row = sheet.GetRow(rowIndex) ?? sheet.CreateRow(rowIndex);
            row.CreateCell(messageColumnIndex, CellType.String).SetCellValue(message ?? string.Empty);
        }

        // Every merged region that reaches below the header is removed before rows are shifted or
        // deleted; merges wholly within the header area stay.
        var removableMergeIndexes = new List<int>();
        for (var mergeIndex = 0; mergeIndex < sheet.NumMergedRegions; mergeIndex++)
        {
            var mergedRegion = sheet.GetMergedRegion(mergeIndex);
            if (mergedRegion != null && mergedRegion.LastRow > headRowIndex)
            {
                removableMergeIndexes.Add(mergeIndex);
            }
        }

        // Regions are removed from the highest index down, so the indexes still waiting in the
        // list keep pointing at the same regions.
        for (var i = removableMergeIndexes.Count - 1; i >= 0; i--)
        {
            sheet.RemoveMergedRegion(removableMergeIndexes[i]);
        }

        // Walking bottom-up means a shift only moves rows already visited, so the indexes of rows
        // still ahead stay valid. Example with header 0, rows 1 to 4 and failures {2,4}: row 4 is
        // kept, row 3 is overwritten by shifting row 4 up, row 2 is kept, and row 1 is overwritten
        // by shifting rows 2 to 3 up. Old rows 2 and 4 end at indexes 1 and 2.
        for (var rowIndex = sheet.LastRowNum; rowIndex > headRowIndex; rowIndex--)
        {
            if (failedRowIndexes.Contains(rowIndex))
            {
                continue;
            }

            if (rowIndex < sheet.LastRowNum)
            {
                sheet.ShiftRows(rowIndex + 1, sheet.LastRowNum, -1);
            }
            else
            {
                // The last row cannot be covered by a shift, so it is removed directly.
                var row = sheet.GetRow(rowIndex);
                if (row != null)
                {
                    sheet.RemoveRow(row);
                }
            }
        }

        using var outputStream = new MemoryStream();
        workbook.Write(outputStream, leaveOpen: true);
        return ExcelThemeNormalizer.Normalize(outputStream.ToArray());
    }
}
