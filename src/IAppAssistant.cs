using System.Security.Claims;
using Oblalix.Web.Foundation;
using Volo.Abp.DependencyInjection;
using Oblalix.Net.Core;

namespace Oblalix.Web.Foundation;

// 应用服务辅助类，当前类实现了IScopedDependency因此这个接口不需要继承IScopedDependency
public interface IAppAssistant
{
    /// <summary>
    /// 获取当前用户信息
    /// </summary>
    /// <returns></returns>
    CurrentUserInfo GetCurrentUserInfo();

    /// <summary>
    /// 获取当前用户ID
    /// </summary>
    /// <returns></returns>
    Guid GetCurrentUserId();

    /// <summary>
    /// 获取当前角色
    /// </summary>
    /// <returns></returns>
    string GetCurrentAppRole();

    /// <summary>
    /// 获取当前用户的全名(如果没有全名就返回 用户角色：用户名）
    /// </summary>
    /// <returns></returns>
    string GetCurrentFullName();

    /// <summary>
    /// 将集合转换成excel
    /// </summary>
    /// <param name="collection">需要转excel的集合</param>
    /// <param name="exportNumber">需要导出的数量(默认全部)</param>
    /// <param name="bigTitle">大标题</param>
    /// <param name="featureStates">SqlSugar转Excel时用于隐藏不需要导出的列(如，不需要密码则{"Compression",false}),参数名是ExcelProperty特性，值为是否导出</param>
    /// <returns>传出Excel的byte数组</returns>
    Task<byte[]> ListToExcelByte<T>(IReadOnlyList<T> collection, int? exportNumber = null,
        string? bigTitle = null, List<MergeHeaderInfo>? mergeHeaders = null,
        Dictionary<int, bool>? featureStates = null);

    /// <summary>
    /// 将集合转换成excel
    /// </summary>
    /// <param name="collection">需要转excel的集合</param>
    /// <param name="exportNumber">需要导出的数量(默认全部)</param>
    /// <param name="featureStates">SqlSugar转Excel时用于隐藏不需要导出的列(如，不需要密码则{"Compression",false}),参数名是ExcelProperty特性，值为是否导出</param>
    /// <param name="templateName">Excel模板的名字就是DTO Key值名字</param>
    /// <param name="row">从第几行开始,用于对Excel做行偏移</param>
    /// <param name="column">从第几列开始,用于对Excel做列偏移</param>
    /// <returns>传出Excel的byte数组</returns>
    Task<byte[]> ListToExcelByteTemplate<T>(IReadOnlyList<T> collection, int? exportNumber = null, Dictionary<int, bool>? featureStates = null, string templateName = "", int row = 1, int column = 1);

    /// <summary>
    /// 将中文日期转换成标准时间 如：二〇一〇年八月五日 = 2010-08-05
    /// </summary>
    /// <param name="chineseDate">中文日期</param>
    string ConvertChineseDate(string chineseDate);

    /// <summary>
    /// 将标准时间字符串
    /// </summary>
    /// <param name="standardDate">标准时间字符串</param>
    /// <param name="format">只支持yyyy年M月  和 yyyy年M月dd日</param>
    /// <returns></returns>
    string ConvertStandardDate(string standardDate, string? format = null);

    /// <summary>
    /// 验证参数（使用时需要在项目中实现IObjectValidator）
    /// </summary>
    /// <param name="dto"></param>
    /// <param name="isObjectValidator"></param>
    /// <returns></returns>
    Task<string> ValidateObjectAsync(object dto, bool isObjectValidator = false);

    /// <summary>
    /// 通过身份证号获取出生日⽇期(需在实现类中实现)
    /// </summary>
    /// <param name="idCode"></param>
    /// <returns></returns>
    Task<(DateTime? BirthDate, string? BirthDateString)> GetDateOfBirthByIdCodeAsync(string? idCode);

    /// <summary>
    /// 根据出生日期计算年龄(需在实现类中实现)
    /// </summary>
    /// <param name="birthDate"></param>
    /// <returns></returns>
    int GetAgeByBirthDate(DateOnly birthDate);

    /// <summary>
    /// 脱敏
    /// </summary>
    /// <param name="objects"></param>
    /// <returns></returns>
    List<T> DecryptObject<T>(List<T> objects);

    /// <summary>
    /// 脱敏
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    T DecryptObject<T>(T obj);
}
