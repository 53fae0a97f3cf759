/*
 * Attributes that mark properties as export columns and as import-template columns. The Import
 * settings mirror ExcelColumnDefinition (lookup styling, input prompt, allowed values, error text,
 * blank allowed), so one property can describe one template column.
 */
namespace Oblalix.Net.Core;

/// <summary>
/// 导出列：Order 为 0 的排到最后；ExportNumbers 为该列参与的导出编号；FeatureNumbers 为该列依赖的功能编号。
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ExportAttribute : Attribute
{
    /// <summary>
    /// Per the rule above, orders 2, 0 and 1 come out as 1, 2 and then the 0 column.
    /// </summary>
    public int Order { get; set; }

    public int[]? ExportNumbers { get; set; }

    public int[]? FeatureNumbers { get; set; }
}

/// <summary>
/// 导入模板列：标了 [Import] 的属性默认就是一列（AllowImport = true）。
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ImportAttribute : Attribute
{
    public bool AllowImport { get; set; } = true;

    public int Order { get; set; }

    /// <summary>是否下拉选项列（列头浅黄色背景）</summary>
    public bool IsLookup { get; set; }

    public string? InputTitle { get; set; }

    public string? InputMessage { get; set; }

    public string[]? AllowedValues { get; set; }

    public string? ErrorTitle { get; set; }

    public string? ErrorMessage { get; set; }

    public bool AllowBlank { get; set; }
}
