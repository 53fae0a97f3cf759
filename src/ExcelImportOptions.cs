/*
 * Settings and result types for an Excel import, in a strongly typed form and a dynamic-column
 * form. Both describe where the header row sits, row-level and batch-level validation hooks, a
 * list that collects row errors, the policy for failed rows and the batch size for persistence.
 * Failures come back as ErrorReason on typed rows, as ExcelImportRowError entries and as the
 * ImportResult error file. ExcelImportProgress reports the stages in their declared order, Parsing
 * through Finished.
 */
namespace Oblalix.Web.Foundation;

/// <summary>
/// 导入行：校验失败时由引擎回填错误原因
/// </summary>
public interface IExcelImportRow
{
    string? ErrorReason { get; set; }
}

/// <summary>
/// 导入结果
/// </summary>
public class ImportResult
{
    public bool IsSuccessful { get; set; }

    public string ResultsTips { get; set; } = string.Empty;

    public int TotalErrorCount { get; set; }

    /// <summary>只含表头与失败行（带「错误原因」列）的错误文件</summary>
    public byte[]? FileByte { get; set; }
}

/// <summary>
/// 校验失败时的处理方式
/// </summary>
public enum ValidationFailurePolicy
{
    /// <summary>有任何失败行就全部不导入</summary>
    RejectAll,

    /// <summary>导入校验通过的行</summary>
    ImportValidRows
}

public enum ExcelImportStage
{
    Parsing,
    Validating,
    Persisting,
    Finished
}

/// <summary>
/// 导入过程反馈
/// </summary>
public record ExcelImportProgress(ExcelImportStage Stage, int Processed, int Total, int Imported, int Failed, string Message);

/// <summary>
/// 行错误：RowNo 为工作表行号（从 1 开始）
/// </summary>
public record ExcelImportRowError(int RowNo, string Message);

/// <summary>
/// 强类型导入配置
/// </summary>
public class ExcelImportOptions<TImportRow>
{
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>落库方法，返回实际写入条数</summary>
    public Func<List<TImportRow>, Task<int>>? PersistAsync { get; set; }

    public CancellationToken CancellationToken { get; set; }

    public IProgress<ExcelImportProgress>? Progress { get; set; }

    /// <summary>
    /// Both row defaults come from constants on ExcelImportEngine, so changing them there changes
    /// every options object that keeps the default.
    /// </summary>
    public int HeadRowIndex { get; set; } = ExcelImportEngine.DefaultHeadRowIndex;

    public int StartRowIndex { get; set; } = ExcelImportEngine.DefaultStartRowIndex;

    /// <summary>跳过模板自带的示例行</summary>
    public bool SkipExampleRows { get; set; } = true;

    /// <summary>
    /// The default list holds a single prefix; a caller that replaces it must include that prefix
    /// again to keep skipping such rows.
    /// </summary>
    public IReadOnlyList<string>? ExampleRowPrefixes { get; set; } = ["示例："];

    /// <summary>行级校验钩子：参数为行与行号</summary>
    public Func<TImportRow, int, Task<IEnumerable<string>?>>? ValidateRowAsync { get; set; }

    /// <summary>批量校验钩子：参数为行级校验通过的行与其行号</summary>
    public Func<IReadOnlyList<TImportRow>, IReadOnlyList<int>, Task<IEnumerable<ExcelImportRowError>?>>? ValidateBatchAsync { get; set; }

    /// <summary>接收全部行错误</summary>
    public List<ExcelImportRowError>? ErrorSink { get; set; }

    public ValidationFailurePolicy ValidationFailurePolicy { get; set; } = ValidationFailurePolicy.RejectAll;

    /// <summary>每批落库条数</summary>
    public int PersistBatchSize { get; set; } = 500;
}

/// <summary>
/// 动态列导入配置
/// </summary>
public class DynamicImportOptions
{
    public string DisplayName { get; set; } = string.Empty;

    public List<ExcelDynamicColumn> Columns { get; set; } = new();

    public Func<List<ExcelDynamicRow>, Task<int>>? PersistAsync { get; set; }

    public CancellationToken CancellationToken { get; set; }

    public IProgress<ExcelImportProgress>? Progress { get; set; }

    /// <summary>
    /// Unlike the typed options, there is no start-row or example-row setting here. ShouldSkipRow
    /// fills that role per row.
    /// </summary>
    public int HeadRowIndex { get; set; } = ExcelImportEngine.DefaultHeadRowIndex;

    /// <summary>列头校验钩子：参数为工作表的全部列头</summary>
    public Func<IReadOnlyList<string>, Task>? ValidateHeadersAsync { get; set; }

    /// <summary>接收未匹配任何列的列头</summary>
    public List<string>? UnknownHeaders { get; set; }

    /// <summary>返回 true 的行不计数、不校验、不导入</summary>
    public Func<ExcelDynamicRow, bool>? ShouldSkipRow { get; set; }

    public Func<ExcelDynamicRow, Task<IEnumerable<string>?>>? ValidateRowAsync { get; set; }

    /// <summary>
    /// The batch hook takes only the rows, because each ExcelDynamicRow already carries its own
    /// RowNo.
    /// </summary>
    public Func<IReadOnlyList<ExcelDynamicRow>, Task<IEnumerable<ExcelImportRowError>?>>? ValidateBatchAsync { get; set; }

    public List<ExcelImportRowError>? ErrorSink { get; set; }

    public ValidationFailurePolicy ValidationFailurePolicy { get; set; } = ValidationFailurePolicy.RejectAll;

    public int PersistBatchSize { get; set; } = 500;
}

/// <summary>
/// 动态列：按主列头或别名匹配（忽略大小写与首尾空白），值以 Key 存入行
/// </summary>
public class ExcelDynamicColumn
{
    /// <summary>
    /// Key is the name the cell value is stored under in ExcelDynamicRow.Values. Header and Aliases
    /// are only what is matched against the sheet, so " PHONE " would match a Header of "phone".
    /// </summary>
    public string Key { get; set; } = string.Empty;

    public string Header { get; set; } = string.Empty;

    public IReadOnlyList<string> Aliases { get; set; } = [];

    public bool Required { get; set; }
}

public class ExcelDynamicRow
{
    public int RowNo { get; set; }

    /// <summary>
    /// This dictionary uses the default case-sensitive comparer, unlike ExcelReadRow, so a value
    /// stored under "name" is not found as "Name".
    /// </summary>
    public Dictionary<string, string?> Values { get; set; } = new();
}
