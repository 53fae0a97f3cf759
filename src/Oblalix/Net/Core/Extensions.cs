/*
 * Converts dates between Chinese wording and yyyy-MM-dd text, reads the birth date out of a
 * resident ID number and computes age in whole years. Every parse ends in ParseDate, which applies
 * an exact format with the invariant culture and turns failure into an ArgumentException with a
 * Chinese message. Callers therefore see that one exception type for empty, unrecognized and
 * nonexistent dates. Relative words and weekday phrases resolve against DateTime.Today, so their
 * results follow the machine's local date.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Oblalix.Net.Core;

public static class Extensions
{
    /// <summary>
    /// 日期帮助类：中文日期与标准日期互转、身份证号取出生日期、计算年龄
    /// </summary>
    public static class DateHelper
    {
        /// <summary>
        /// Each numeral's index is its digit value, from 〇 at 0 to 九 at 9, and ToDigit relies on
        /// that.
        /// </summary>
        private const string ChineseDigits = "〇一二三四五六七八九";

        /// <summary>
        /// 相对今天的日期用语
        /// </summary>
        private static readonly Dictionary<string, Func<DateTime, DateTime>> RelativeDates = new()
        {
            ["当前日期"] = d => d,
            ["今天"] = d => d,
            ["昨天"] = d => d.AddDays(-1),
            ["明天"] = d => d.AddDays(1),
            ["前天"] = d => d.AddDays(-2),
            ["后天"] = d => d.AddDays(2),
            ["大前天"] = d => d.AddDays(-3),
            ["大后天"] = d => d.AddDays(3),
            ["上个月"] = d => d.AddMonths(-1),
            ["这个月"] = d => d,
            ["本月"] = d => d,
            ["下个月"] = d => d.AddMonths(1),
            ["去年"] = d => d.AddYears(-1),
            ["今年"] = d => d,
            ["明年"] = d => d.AddYears(1),
        };

        /// <summary>
        /// 将中文日期转换为 yyyy-MM-dd 格式
        /// 支持：二〇一〇年八月五日、2010年8月5日，以及当前日期、今天、昨天、明天、前天、后天、大前天、大后天、
        /// 本周X/这周X、上周X、下周X（X为一至六、日、天）、上个月、这个月/本月、下个月、去年、今年、明年
        /// </summary>
        /// <param name="chineseDate">中文日期字符串</param>
        /// <returns>yyyy-MM-dd 格式的日期字符串</returns>
        /// <exception cref="ArgumentException">为空、无法识别或日期不存在</exception>
        public static string ConvertChineseDate(string chineseDate)
        {
            if (string.IsNullOrWhiteSpace(chineseDate))
            {
                throw new ArgumentException("日期不能为空");
            }

            var text = chineseDate.Trim();
            var today = DateTime.Today;

            if (RelativeDates.TryGetValue(text, out var shift))
            {
                // The match is exact after trimming. Month and year words keep the day where the
                // target month allows it, and AddMonths clamps otherwise, so 上个月 on March 31 gives
                // the last day of February.
                return shift(today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // 本周/这周/上周/下周 + 星期几（周一为一周的第一天）
            var week = Regex.Match(text, "^(本周|这周|上周|下周)([一二三四五六日天])$");
            if (week.Success)
            {
                // Steps back to Monday. Sunday is DayOfWeek 0, so (0+6)%7 = 6 days back, and
                // Wednesday (3) goes back 2.
                var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                var weekOffset = week.Groups[1].Value switch { "上周" => -7, "下周" => 7, _ => 0 };
                // 日 sits at index 6 and 天 at 7, which is clamped to 6, so both mean Sunday. For
                // example, 上周三 is Monday + (-7 + 2).
                var dayIndex = Math.Min("一二三四五六日天".IndexOf(week.Groups[2].Value[0]), 6);
                return monday.AddDays(weekOffset + dayIndex).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // 年月日：年份逐位书写，月、日可用“十”
            const string monthOrDay = "[0-9]{1,2}|[一二三四五六七八九]?十[一二三四五六七八九]?|[一二三四五六七八九]";
            // The year must be four ASCII digits or four Chinese numerals, with 零 allowed; mixing
            // the two kinds fails the match.
            var date = Regex.Match(text, $"^([0-9]{{4}}|[〇零一二三四五六七八九]{{4}})年({monthOrDay})月({monthOrDay})日$");
            if (!date.Success)
            {
                throw new ArgumentException($"无法识别的日期：{chineseDate}");
            }

            // Chinese year digits map through ToDigit, so 二〇一〇 becomes 2010, while ASCII digits
            // pass through unchanged.
            var year = string.Concat(date.Groups[1].Value.Select(c => char.IsAsciiDigit(c) ? c : (char)('0' + ToDigit(c))));
            var month = ParseMonthOrDay(date.Groups[2].Value);
            var day = ParseMonthOrDay(date.Groups[3].Value);
            // D2 padding keeps the text at exactly eight digits for the yyyyMMdd parse. 二〇一〇年二月三十日
            // yields 20100230, which fails and reports the date as nonexistent.
            return ParseDate($"{year}{month:D2}{day:D2}", "yyyyMMdd", $"日期不存在：{chineseDate}")
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 将标准日期格式(yyyy-MM-dd)转换为简化的日期格式
        /// 支持：yyyyMMdd(2010年8月5日)、yyyyMM(2010年8月)、MMdd(8月5日)、M(8月)、d(5日)，
        /// 为空时按 yyyyMMdd 处理，其他格式按 .NET 自定义日期格式输出（如 yyyy年M月、yyyy年M月dd日）
        /// </summary>
        /// <param name="standardDate">标准日期格式字符串(yyyy-MM-dd)</param>
        /// <param name="format">需要提取的格式</param>
        /// <returns>简化格式的日期字符串</returns>
        /// <exception cref="ArgumentException">日期不是 yyyy-MM-dd 格式</exception>
        public static string ConvertStandardDate(string standardDate, string? format = null)
        {
            var date = ParseDate(standardDate, "yyyy-MM-dd", $"日期格式不正确，应为 yyyy-MM-dd：{standardDate}");
            // The match is exact and case-sensitive. M and d are handled here because on their own
            // they are .NET standard formats (month-day and short date) rather than custom ones. A
            // custom format such as yyyy年M月 gives 2010年8月.
            return (string.IsNullOrWhiteSpace(format) ? "yyyyMMdd" : format) switch
            {
                "yyyyMMdd" => $"{date.Year}年{date.Month}月{date.Day}日",
                "yyyyMM" => $"{date.Year}年{date.Month}月",
                "MMdd" => $"{date.Month}月{date.Day}日",
                "M" => $"{date.Month}月",
                "d" => $"{date.Day}日",
                var custom => date.ToString(custom, CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// 根据身份证号获取出生日期（18位取第7-14位 yyyyMMdd，15位取第7-12位 yyMMdd 并视为19xx年，不校验末位校验码）
        /// </summary>
        /// <param name="idCode">身份证号</param>
        /// <returns>出生日期及其 yyyy-MM-dd 字符串</returns>
        /// <exception cref="ArgumentException">身份证号为空、格式不正确或出生日期不存在</exception>
        public static (DateTime? BirthDate, string? BirthDateString) GetDateOfBirthByIdCode(string? idCode)
        {
            if (string.IsNullOrWhiteSpace(idCode))
            {
                throw new ArgumentException("身份证号不能为空");
            }

            // An 18-character ID takes positions 7 to 14, with X or x allowed only last. A
            // 15-digit ID takes yyMMdd and prefixes 19, so 800101 becomes 19800101.
            var birthText = idCode switch
            {
                { Length: 18 } when idCode[..17].All(char.IsAsciiDigit) && (char.IsAsciiDigit(idCode[17]) || idCode[17] is 'X' or 'x')
                    => idCode.Substring(6, 8),
                { Length: 15 } when idCode.All(char.IsAsciiDigit) => "19" + idCode.Substring(6, 6),
                _ => throw new ArgumentException("身份证号格式不正确，应为15位或18位"),
            };

            var birthDate = ParseDate(birthText, "yyyyMMdd", "身份证号中的出生日期不存在");
            return (birthDate, birthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// 根据出生日期计算周岁年龄（今年生日未到时减一）
        /// </summary>
        /// <param name="birthDate">出生日期</param>
        /// <returns>年龄</returns>
        public static int GetAgeByBirthDate(DateOnly birthDate)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            var age = today.Year - birthDate.Year;
            // Someone born on June 15 and checked on June 14, 24 years later, gets 24 - 1 = 23. A
            // February 29 birth counts the new year only from March 1 in non-leap years, because
            // AddYears lands on February 28.
            return birthDate > today.AddYears(-age) ? age - 1 : age;
        }

        /// <summary>
        /// 按指定格式解析日期，失败时抛出带中文消息的 ArgumentException
        /// </summary>
        private static DateTime ParseDate(string text, string format, string errorMessage)
        {
            // DateTimeStyles.None with an exact format rejects surrounding spaces and any other
            // layout.
            return DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : throw new ArgumentException(errorMessage);
        }

        /// <summary>
        /// 解析月、日：阿拉伯数字，或带“十”的中文数字（如 五、十、十二、二十五、三十一）
        /// </summary>
        private static int ParseMonthOrDay(string text)
        {
            // The regex guarantees that a text starting with a digit is all digits, so 08 parses
            // to 8.
            if (char.IsAsciiDigit(text[0]))
            {
                return int.Parse(text, CultureInfo.InvariantCulture);
            }

            var tenIndex = text.IndexOf('十');
            if (tenIndex < 0)
            {
                return ToDigit(text[0]);
            }

            // 十 alone gives 1×10+0 = 10, 十二 gives 12, 二十 gives 20 and 二十五 gives 25.
            var tens = tenIndex == 0 ? 1 : ToDigit(text[0]);
            var units = tenIndex == text.Length - 1 ? 0 : ToDigit(text[^1]);
            return tens * 10 + units;
        }

        /// <summary>
        /// 零 is not in ChineseDigits, so it is mapped to 0 here. Any other character would give -1,
        /// which the regexes never let through.
        /// </summary>
        private static int ToDigit(char c) => c == '零' ? 0 : ChineseDigits.IndexOf(c);
    }
}
