/*
 * Declares Excel import, typed with row options or dynamic, from raw file bytes, returning
 * ImportResult.
 */
namespace Oblalix.Web.Foundation;

/// <summary>
/// Excel 导入引擎
/// </summary>
public interface IExcelImportEngine
{
    Task<ImportResult> ImportAsync<TImportRow>(byte[] fileBytes, ExcelImportOptions<TImportRow> options)
        where TImportRow : class, IExcelImportRow, new();

    Task<ImportResult> ImportDynamicAsync(byte[] fileBytes, DynamicImportOptions options);
}
