/*
 * Generates one Word document per item from a template. Each run copies Template.docx from the
 * desktop's Template folder to a numbered file in WordBatchOutput. It then replaces {PropertyName}
 * placeholders in every body paragraph with that item's public property values. Word can split one
 * visible phrase over several Text runs, so each paragraph's runs are joined, replaced as one
 * string, and cut back into the original runs by their old lengths. The whole batch runs under a
 * distributed lock named after the class.
 */
using System.Reflection;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.DistributedLocking;

namespace Oblalix.Web.Foundation;

/// <summary>
/// A singleton with no per-call state. Concurrent calls write into the same output folder, so they
/// run one at a time under the distributed lock.
/// </summary>
public class WordHelper : IWordHelper, ISingletonDependency
{
    private readonly IAbpDistributedLock _distributedLock;
    private readonly IStringLocalizerFactory _stringLocalizerFactory;

    public WordHelper(IAbpDistributedLock distributedLock, IStringLocalizerFactory stringLocalizerFactory)
    {
        _distributedLock = distributedLock;
        _stringLocalizerFactory = stringLocalizerFactory;
    }

    /// <summary>
    /// 批量生成 Word 文档（合并段落文本后替换占位符）
    /// </summary>
    public async Task Batchgenerate<T>(IEnumerable<T> items)
    {
        // 同名输出文件不能被两次调用同时写入：整批生成在锁内进行
        await using var handle = await _distributedLock.TryAcquireAsync(nameof(WordHelper), Timeout.InfiniteTimeSpan);

        // ① 路径设置
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Both folders sit under the desktop of the account running the process.
        var templatePath = Path.Combine(desktop, "Template", "Template.docx");
        var outputDir = Path.Combine(desktop, "WordBatchOutput");
        if (!Directory.Exists(outputDir))
        {
            Directory.CreateDirectory(outputDir);
        }

        // ② 逐条生成
        int index = 1;
        foreach (var item in items)
        {
            // 1) 取 TableComment 做文件名
            var tableComment = "";
            // TableComment is optional. When present, every character invalid in a file name
            // becomes '_', so "A/B" becomes "A_B".
            var prop = typeof(T).GetProperty(
                                "TableComment",
                                BindingFlags.Instance | BindingFlags.Public);
            if (prop != null)
            {
                tableComment = prop.GetValue(item)?.ToString() ?? "";
                foreach (var c in Path.GetInvalidFileNameChars())
                {
                    tableComment = tableComment.Replace(c, '_');
                }
            }

            // index starts at 1 and advances once per item, giving names such as
            // "1_数据摸底调查表_A_B.docx". An existing file with the same name is overwritten by the
            // copy.
            var fileName = $"{index}_数据摸底调查表_{tableComment}.docx";
            var savePath = Path.Combine(outputDir, fileName);

            // ② 先把模板完整复制到目标位置
            File.Copy(templatePath, savePath, overwrite: true);

            // 2) 一次性收集所有字段占位符
            var dict = typeof(T)
                       .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                       .ToDictionary(
                           p => p.Name,
                           p => p.GetValue(item)?.ToString() ?? string.Empty);

            // ③ 在这份副本上就地修改
            using (var doc = WordprocessingDocument.Open(savePath, true))
            {
                // Only the main body part is scanned; headers and footers live in other parts and
                // keep their placeholders.
                foreach (var para in doc.MainDocumentPart!
                         .Document!
                         .Body!
                         .Descendants<Paragraph>())
                {
                    // 3) 拿到段落里的所有文本节点（保留每段长度用于分配）
                    var textElems = para.Descendants<Text>().ToList();
                    if (textElems.Count == 0)
                    {
                        continue;
                    }

                    // 4) 合并文本，批量替换
                    var fullText = string.Concat(textElems.Select(t => t.Text));
                    // Replacements run one after another on the changing string, so a substituted
                    // value that itself contains a later {Name} placeholder is replaced as well.
                    foreach (var kv in dict)
                    {
                        fullText = fullText.Replace("{" + kv.Key + "}", kv.Value);
                    }

                    // 5) 按照原先各段的长度分配新文本，剩余文本放入最后一段
                    int pos = 0;
                    int filled = 0;
                    foreach (var textElem in textElems)
                    {
                        int take = textElem.Text.Length;
                        // The last run takes all remaining text, so text lengthened by replacement
                        // is not lost. A substituted value takes on the formatting of whichever
                        // run it lands in. For example, runs "Na", "me: {N", "ame}" hold "Name:
                        // {Name}"; with Name = Bob this becomes "Name: Bob" and is cut as "Na",
                        // "me: B", "ob".
                        if (pos + take > fullText.Length || filled == textElems.Count - 1)
                        {
                            take = fullText.Length - pos;
                        }

                        textElem.Text = fullText.Substring(pos, take);
                        pos += take;
                        filled++;

                        if (pos >= fullText.Length)
                        {
                            break;
                        }
                    }

                    // **清空其余文本节点的内容**
                    for (int extraIndex = filled; extraIndex < textElems.Count; extraIndex++)
                    {
                        // Runs left over after the text ran out are emptied, not removed. When
                        // replacement shortens the text, nothing from the old content survives
                        // past the new end.
                        textElems[extraIndex].Text = "";
                    }
                }

                // Saves the edited document part before disposal closes the package.
                doc.MainDocumentPart.Document.Save();
            }

            index++;
        }
    }
}
