/*
 * Declares an asynchronous, cancellable read of an import file's bytes by key.
 */
namespace Oblalix.Web.Foundation;

/// <summary>
/// 读取导入文件内容
/// </summary>
public interface IExcelImportFileReader
{
    Task<byte[]> ReadAsBytesAsync(string key, CancellationToken cancellationToken = default);
}
