/*
 * Holds a worksheet read as text: the header list plus, for each non-empty row, its sheet row
 * number and its cell values keyed by header, with keys matched without regard to case.
 */
namespace Oblalix.Net.Core;

/// <summary>
/// 读取结果：列头与每个非空行的文本字典
/// </summary>
public class ExcelReadResult
{
    public List<string> Headers { get; set; } = new();

    public List<ExcelReadRow> Rows { get; set; } = new();
}

public class ExcelReadRow
{
    /// <summary>工作表中的行号（从 1 开始）</summary>
    public int RowNo { get; set; }

    public Dictionary<string, string?> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
