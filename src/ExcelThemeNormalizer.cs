using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;

namespace Oblalix.Web.Foundation;

/// <summary>
/// 修正 NPOI 写出的 xlsx 中的文档主题。
///
/// <para>NPOI 读入再写出的工作簿可能带有不符合架构的主题部件（xl/theme/theme1.xml），
/// Excel 打开时会提示修复并删除“/xl/workbook.xml 部件中的文档主题”。
/// 这里用 Open XML SDK 校验主题部件，校验不通过时连同其关系一起删除，包内其他内容不变。</para>
/// </summary>
public static class ExcelThemeNormalizer
{
    /// <summary>
    /// 校验工作簿的主题部件，不通过时删除该部件。可重复调用。
    /// </summary>
    /// <param name="workbookBytes">NPOI 写出的工作簿内容</param>
    /// <returns>删除了主题部件时返回新的工作簿内容；没有删除时原样返回 <paramref name="workbookBytes"/></returns>
    public static byte[] Normalize(byte[] workbookBytes)
    {
        // NPOI 写出的 xls 是 OLE2 复合文档而不是 zip 包，没有主题部件
        if (workbookBytes is not [(byte)'P', (byte)'K', ..])
        {
            return workbookBytes;
        }

        // 先只读校验：主题有效（或没有主题）时不改动包
        using (var readStream = new MemoryStream(workbookBytes, writable: false))
        using (var readDocument = SpreadsheetDocument.Open(readStream, isEditable: false))
        {
            var themePart = readDocument.WorkbookPart?.ThemePart;
            if (themePart == null || !new OpenXmlValidator().Validate(themePart).Any())
            {
                return workbookBytes;
            }
        }

        using var stream = new MemoryStream();
        stream.Write(workbookBytes);
        using (var document = SpreadsheetDocument.Open(stream, isEditable: true))
        {
            var workbookPart = document.WorkbookPart!;
            workbookPart.DeletePart(workbookPart.ThemePart!);
        }

        return stream.ToArray();
    }
}
