/*
 * Describes an import template. Each ExcelColumnDefinition gives a header, its styling role
 * (required, lookup or note) and optional cell data-validation settings: an input prompt, a list
 * of allowed values, an error title and message, and whether blanks pass. MergeHeaderInfo places
 * one merged heading over a span of sheet columns.
 */
namespace Oblalix.Net.Core;

/// <summary>
/// 导入模板的列定义
/// </summary>
public class ExcelColumnDefinition
{
    public string Header { get; set; } = string.Empty;

    /// <summary>必填（列头红色字体）</summary>
    public bool Required { get; set; }

    /// <summary>下拉选项列（列头浅黄色背景）</summary>
    public bool IsLookup { get; set; }

    /// <summary>说明列</summary>
    public bool IsNote { get; set; }

    public bool AllowBlank { get; set; }

    public string? InputTitle { get; set; }

    public string? InputMessage { get; set; }

    public IReadOnlyList<string>? AllowedValues { get; set; }

    public string? ErrorTitle { get; set; }

    public string? ErrorMessage { get; set; }
}

/// <summary>
/// 合并列头：StartColumn、EndColumn 为从 1 开始的工作表列号
/// </summary>
public class MergeHeaderInfo
{
    public int StartColumn { get; set; }

    public int EndColumn { get; set; }

    public string HeaderText { get; set; } = string.Empty;
}
