/*
 * Exercises IAppAssistant through a new test application on every call. Each test sets the thread
 * principal with SignIn. Run then resolves the assistant from a fresh TestApp and awaits the call
 * before disposing the app. The tests cover reading the current user from claims, joining
 * DataAnnotations failures, parsing written and relative Chinese dates, formatting standard dates,
 * reading birth dates from ID numbers and computing age.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace Oblalix.Web.Foundation.Tests;

public class AppAssistantTests
{
    /// <summary>
    /// Starting a new app per call keeps state from carrying between tests. The result is awaited
    /// inside the using scope, so the app is disposed only after the assistant has finished.
    /// </summary>
    private static async Task<T> Run<T>(Func<IAppAssistant, Task<T>> call)
    {
        using var app = await TestApp.StartAsync();
        return await call(app.ServiceProvider.GetRequiredService<IAppAssistant>());
    }

    /// <summary>
    /// Wraps a synchronous result in a completed task, so synchronous assistant calls share the
    /// async path.
    /// </summary>
    private static Task<T> Run<T>(Func<IAppAssistant, T> call) => Run(a => Task.FromResult(call(a)));

    private static string Ymd(DateTime d) => d.ToString("yyyy-MM-dd");

    /// <summary>
    /// Sets Thread.CurrentPrincipal directly. The non-empty authentication type makes the identity
    /// count as authenticated. Nothing clears it afterwards, so every test that depends on the user
    /// sets it first.
    /// </summary>
    private static void SignIn(params Claim[] claims) =>
        Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(claims, "Test"));

    [Fact]
    public async Task Current_user_comes_from_the_signed_in_claims()
    {
        var id = Guid.NewGuid();
        var tenant = Guid.NewGuid();
        // Each claim feeds one CurrentUserInfo property: GroupSid becomes TenantId, GivenName
        // becomes FullName, and the app_role_code claim becomes AppRoleType.
        SignIn(new(ClaimTypes.NameIdentifier, id.ToString()), new(ClaimTypes.GroupSid, tenant.ToString()),
            new(ClaimTypes.Name, "zhangsan"), new(ClaimTypes.GivenName, "张三"), new(ClaimTypes.MobilePhone, "13800000000"),
            new(ClaimTypes.Email, "z@a.cn"), new("app_role_code", "Admin"));

        var (info, userId, fullName) = await Run(a => (a.GetCurrentUserInfo(), a.GetCurrentUserId(), a.GetCurrentFullName()));

        // strict: true also fails when the actual object has members the expectation lacks, so
        // adding a property to CurrentUserInfo requires updating this expectation.
        Assert.Equivalent(new CurrentUserInfo
        {
            UserId = id, TenantId = tenant, UserName = "zhangsan", PhoneNumber = "13800000000",
            Email = "z@a.cn", FullName = "张三", AppRoleType = "Admin"
        }, info, strict: true);
        Assert.Equal(id, userId);
        Assert.Equal("张三", fullName);
    }

    [Fact]
    public async Task Role_is_null_without_its_claim_and_user_id_throws_when_nobody_is_signed_in()
    {
        SignIn(new Claim(ClaimTypes.NameIdentifier, Guid.NewGuid().ToString()));
        // Only NameIdentifier is present, so the role lookup must return null rather than throw.
        Assert.Null(await Run(a => a.GetCurrentAppRole()));

        // With no principal at all, the user id cannot be resolved, and AbpException is expected.
        Thread.CurrentPrincipal = null;
        await Assert.ThrowsAsync<AbpException>(() => Run(a => a.GetCurrentUserId()));
    }

    /// <summary>
    /// Required fails on a null Name, but StringLength ignores a null Code. Age and Level default
    /// to 0, which is outside 1–10. Level's whitespace-only message tests how blank messages are
    /// dropped.
    /// </summary>
    public class ValidatedDto
    {
        [Required(ErrorMessage = "名称必填")] public string? Name { get; set; }
        [StringLength(3, ErrorMessage = "编号过长")] public string? Code { get; set; }
        [Range(1, 10, ErrorMessage = "年龄超出范围")] public int Age { get; set; }
        [Range(1, 10, ErrorMessage = " ")] public int Level { get; set; }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ValidateObjectAsync_joins_failures_and_passes_a_valid_dto(bool isObjectValidator)
    {
        var (invalid, valid) = await Run(async a => (
            await a.ValidateObjectAsync(new ValidatedDto { Code = "ABCD" }, isObjectValidator),
            await a.ValidateObjectAsync(new ValidatedDto { Name = "n", Code = "AB", Age = 5, Level = 5 }, isObjectValidator)));

        // Messages are joined with semicolons in property order. Level also fails, but its blank
        // message adds nothing to the text.
        Assert.Equal("名称必填;编号过长;年龄超出范围", invalid);
        Assert.Null(valid);
    }

    [Fact]
    public async Task ValidateObjectAsync_with_only_blank_failures_gives_null_or_the_abp_exception_message()
    {
        // Level keeps 0, so its range check is the only failure, and its message is a single
        // space.
        var dto = new ValidatedDto { Name = "n", Age = 5 };
        var (plain, abp) = await Run(async a => (await a.ValidateObjectAsync(dto), await a.ValidateObjectAsync(dto, true)));

        // Without the object-validator path, a result made only of blank messages comes back as
        // null. With it, the ABP validation exception supplies a non-blank message.
        Assert.Null(plain);
        Assert.False(string.IsNullOrWhiteSpace(abp));
    }

    [Theory]
    [InlineData("二〇一〇年八月五日", "2010-08-05")]
    [InlineData(" 2010年8月5日 ", "2010-08-05")]
    [InlineData("二零二四年十月二十日", "2024-10-20")]
    [InlineData("一九九九年十二月三十一日", "1999-12-31")]
    public async Task ConvertChineseDate_reads_written_dates(string text, string expected) =>
        Assert.Equal(expected, await Run(a => a.ConvertChineseDate(text)));

    [Theory]
    [InlineData("大前天", 'd', -3)]
    [InlineData("下个月", 'M', 1)]
    [InlineData("去年", 'y', -1)]
    [InlineData("上周日", 'w', -1)]
    [InlineData("下周天", 'w', 13)]
    public async Task ConvertChineseDate_reads_words_relative_to_today(string word, char unit, int n)
    {
        var actual = await Run(a => a.ConvertChineseDate(word));
        var t = DateTime.Today;
        // Steps back up to six days to find the Monday on or before today. Week words are offsets
        // from that Monday: 下周天 is Monday+13, next week's Sunday, and 上周日 is Monday−1.
        var monday = Enumerable.Range(0, 7).Select(i => t.AddDays(-i)).First(d => d.DayOfWeek == DayOfWeek.Monday);
        var expected = unit switch { 'd' => t.AddDays(n), 'M' => t.AddMonths(n), 'y' => t.AddYears(n), _ => monday.AddDays(n) };
        Assert.Equal(Ymd(expected), actual);
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("后年")]
    [InlineData("二〇二三年二月三十日")]
    public async Task ConvertChineseDate_rejects_blank_unknown_and_impossible_dates(string text)
    {
        var ex = await Assert.ThrowsAsync<ArgumentException>(() => Run(a => a.ConvertChineseDate(text)));
        Assert.Matches(@"\p{IsCJKUnifiedIdeographs}", ex.Message);
    }

    [Theory]
    [InlineData(null, "2010年8月5日")]
    [InlineData("yyyyMMdd", "2010年8月5日")]
    [InlineData("yyyyMM", "2010年8月")]
    [InlineData("MMdd", "8月5日")]
    [InlineData("M", "8月")]
    [InlineData("d", "5日")]
    [InlineData("yyyy年M月dd日", "2010年8月05日")]
    public async Task ConvertStandardDate_gives_the_named_forms_or_a_custom_format(string? format, string expected) =>
        Assert.Equal(expected, await Run(a => a.ConvertStandardDate("2010-08-05", format)));

    [Fact]
    public async Task ConvertStandardDate_rejects_text_that_is_not_yyyy_MM_dd() =>
        await Assert.ThrowsAsync<ArgumentException>(() => Run(a => a.ConvertStandardDate("2010/08/05")));

    [Theory]
    [InlineData("110105201008050013", "2010-08-05")]
    [InlineData("11010519491231002X", "1949-12-31")]
    [InlineData("110105491231002", "1949-12-31")]
    public async Task GetDateOfBirthByIdCodeAsync_reads_18_and_15_digit_numbers(string idCode, string expected)
    {
        var (date, text) = await Run(a => a.GetDateOfBirthByIdCodeAsync(idCode));
        Assert.Equal(expected, text);
        Assert.Equal(expected, Ymd(date!.Value));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("1101051949123")]
    [InlineData("11010519491231002Y")]
    [InlineData("11010549123100X")]
    [InlineData("110105200002300011")]
    public async Task GetDateOfBirthByIdCodeAsync_turns_a_bad_number_into_a_user_friendly_error(string? idCode)
    {
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => Run(a => a.GetDateOfBirthByIdCodeAsync(idCode)));
        Assert.Contains("身份证号", ex.Message);
    }

    [Theory]
    [InlineData(0, 30)]
    [InlineData(1, 29)]
    public async Task GetAgeByBirthDate_counts_a_year_only_from_the_birthday_on(int daysToBirthday, int expected)
    {
        // A birthday exactly 30 years ago gives 30. Shifting it one day later means it has not
        // come yet this year, so the age is 29.
        var birth = DateOnly.FromDateTime(DateTime.Today).AddYears(-30).AddDays(daysToBirthday);
        Assert.Equal(expected, await Run(a => a.GetAgeByBirthDate(birth)));
    }
}
