/*
 * Bundles app-level helpers into one transient service: list-to-Excel export, current-user
 * lookups, DTO validation, date conversions and in-place decryption of marked string properties.
 * Excel export first turns the list into a DataTable through XmlExcelHelper, then renders it into
 * a memory stream whose bytes are returned. Validation uses either DataAnnotations or the ABP
 * object validator, and folds every message into one semicolon-joined string, or null when there
 * is none. The two DecryptObject overloads share one static per-type property cache, so each
 * closed type is reflected once for the whole process, however many instances are created.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Oblalix.Net.Core;
using Org.BouncyCastle.Crypto.Digests;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Security.Encryption;
using Volo.Abp.Users;
using Volo.Abp.Uow;
using Volo.Abp.Validation;
using static Oblalix.Net.Core.Extensions;

namespace Oblalix.Web.Foundation;



public class AppAssistant : IAppAssistant, ITransientDependency
{
    private readonly IAbpDistributedLock _distributedLock;
    private readonly ICurrentUser _currentUser;
    private readonly IObjectValidator _objectValidator;
    private readonly IStringEncryptionService _stringEncryptionService;
    /// <summary>
    /// Keyed by the generic argument T and shared by all instances. It holds only public, readable
    /// and writable, non-indexer string properties carrying EncryptionAttribute, including an
    /// inherited attribute. A type with no such property caches an empty array, so the reflection
    /// scan is still not repeated.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _decryptPropsCache = new();
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public AppAssistant(IAbpDistributedLock distributedLock,
        ICurrentUser currentUser,
        IObjectValidator objectValidator,
        IStringEncryptionService stringEncryptionService,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _distributedLock = distributedLock;
        _currentUser = currentUser;
        _objectValidator = objectValidator;
        _stringEncryptionService = stringEncryptionService;
        _configuration = configuration;
    }

    /// <summary>
    /// 将列表导出为 Excel 字节数组（支持大标题 + 合并列头）
    /// </summary>
    /// <typeparam name="T">列表类型</typeparam>
    /// <param name="collection">数据列表</param>
    /// <param name="bigTitle">大标题文字（为 null 时跳过大标题行）</param>
    /// <param name="mergeHeaders">合并列头集合（为 null 或空时跳过合并行）</param>
    public async Task<byte[]> ListToExcelByte<T>(IReadOnlyList<T> collection, int? exportNumber = null, string? bigTitle = null, List<MergeHeaderInfo>? mergeHeaders = null, Dictionary<int, bool>? featureStates = null)
    {
        // exportNumber and featureStates only shape the DataTable. The title and merged headers
        // are applied when the table is written as "Sheet1", and ToArray copies the whole stream
        // into the returned array.
        var dataTable = XmlExcelHelper.Instance.ListToDataTable<T>(collection, exportNumber, featureStates);
        var stream = await XmlExcelHelper.Instance.DataTableToExcelAsync("MemoryStream", dataTable, "Sheet1", false, true, mergeHeaders, bigTitle);
        return stream.ToArray();
    }

    /// <summary>
    /// 根据 Excel 模板将列表数据插入到指定模板文件的 Sheet1 起始位置并导出为字节数组
    /// </summary>
    /// <param name="templateName">模板文件名（位于 ExportTemplate 文件夹下）</param>
    /// <param name="row">起始行（从1开始）</param>
    /// <param name="column">起始列（从1开始）</param>
    public async Task<byte[]> ListToExcelByteTemplate<T>(IReadOnlyList<T> collection, int? exportNumber = null, Dictionary<int, bool>? featureStates = null, string templateName = "", int row = 1, int column = 1)
    {
        var dataTable = XmlExcelHelper.Instance.ListToDataTable<T>(collection, exportNumber, featureStates);
        // The DataTable is built before this check, so a missing or blank Settings:FileSavePath
        // fails only after the list has been converted. No template file is opened in that case.
        // For example, "/data" and "a.xlsx" resolve to "/data/ExportTemplate/a.xlsx".
        var baseDir = _configuration["Settings:FileSavePath"];
        if (string.IsNullOrWhiteSpace(baseDir))
        {
            throw new UserFriendlyException("Settings:FileSavePath 未配置");
        }

        var fullPath = Path.Combine(baseDir, "ExportTemplate", templateName);
        var stream = await XmlExcelHelper.Instance.DataTableToExcelTemplateAsync("MemoryStream", dataTable, "Sheet1", fullPath, row, column);
        return stream.ToArray();
    }

    /// <summary>
    /// 获取当前登录用户信息
    /// </summary>
    /// <returns></returns>
    public CurrentUserInfo GetCurrentUserInfo()
    {
        // Reading the id through GetId needs an authenticated user. The remaining fields are
        // nullable and are copied as they are, and AppRoleType comes from the same claim lookup as
        // GetCurrentAppRole.
        return new()
        {
            UserId = _currentUser.GetId(),
            TenantId = _currentUser.TenantId,
            UserName = _currentUser.UserName,
            PhoneNumber = _currentUser.PhoneNumber,
            Email = _currentUser.Email,
            FullName = _currentUser.Name,
            AppRoleType = GetCurrentAppRole()
        };
    }

    ///<inheritdoc cref="GetCurrentUserInfo" />
    public Guid GetCurrentUserId()
    {
        return _currentUser.GetId();
    }

    /// <summary>
    /// 获取当前登录用户角色类型
    /// </summary>
    /// <returns></returns>
    public string? GetCurrentAppRole()
    {
        // Returns null when the claim is absent, for example for an anonymous caller.
        return _currentUser.FindClaim("app_role_code")?.Value;
    }

    /// <summary>
    /// 获取当前用户姓名
    /// </summary>
    /// <returns></returns>
    public string? GetCurrentFullName()
    {
        return _currentUser.Name;
    }

    /// <summary>
    /// 验证对象 DTO 并返回“所有错误消息以分号拼接成的一个字符串”；验证通过返回 null
    /// </summary>
    public async Task<string?> ValidateObjectAsync(object dto, bool isObjectValidator = false)
    {
        var messages = new List<string>();

        if (!isObjectValidator)
        {
            // 使用 DataAnnotations 验证整个对象（包含所有属性）
            var results = new List<ValidationResult>();
            var context = new ValidationContext(dto);
            // Passing true checks every validation attribute, not only Required. Properties of
            // nested objects are not validated by this call. Messages are trimmed and blank ones
            // dropped.
            if (!Validator.TryValidateObject(dto, context, results, true))
            {
                messages.AddRange(results.Where(r => !string.IsNullOrWhiteSpace(r.ErrorMessage))
                    .Select(r => r.ErrorMessage!.Trim()));
            }
        }
        else
        {
            // 使用 ABP 对象验证器
            try
            {
                await _objectValidator.ValidateAsync(dto);
            }
            catch (AbpValidationException ex)
            {
                // 从 ABP 异常中提取所有验证结果
                var errorsProp = ex.GetType().GetProperty("ValidationErrors");
                // ValidationErrors is read by reflection. Each ValidationResult contributes its
                // non-blank message, and any other non-null element contributes its ToString text.
                // Exceptions other than AbpValidationException propagate to the caller.
                if (errorsProp != null)
                {
                    if (errorsProp.GetValue(ex) is System.Collections.IEnumerable errs)
                    {
                        foreach (var e in errs)
                        {
                            if (e is ValidationResult vr)
                            {
                                if (!string.IsNullOrWhiteSpace(vr.ErrorMessage))
                                {
                                    messages.Add(vr.ErrorMessage);
                                }
                            }
                            else if (e != null)
                            {
                                // 元素不是 ValidationResult 时直接使用其字符串形式
                                messages.Add(e.ToString() ?? string.Empty);
                            }
                        }
                    }
                }

                // 没有提取到错误信息时使用异常消息
                if (!messages.Any())
                {
                    // Ensures a failed ABP validation is still reported when no message could be
                    // extracted.
                    messages.Add(ex.Message);
                }
            }
        }

        // Null signals a valid object. Otherwise the messages are joined, so ["A is required", "B
        // too long"] gives "A is required;B too long". A list holding only blank strings yields ""
        // rather than null.
        if (!messages.Any())
        {
            return null;
        }

        // 以分号拼接所有非空错误消息
        return string.Join(";", messages.Where(m => !string.IsNullOrWhiteSpace(m)));
    }

    /// <summary>
    /// 20xx-xx-xx
    /// 根据身份证号获取出生日期
    /// </summary>
    /// <param name="idCode"></param>
    public async Task<(DateTime? BirthDate, string? BirthDateString)> GetDateOfBirthByIdCodeAsync(string idCode)
    {
        try
        {
            // The work is synchronous; Task.FromResult only wraps the tuple. An ArgumentException
            // from DateHelper becomes a UserFriendlyException with the same message, and other
            // exceptions pass through unchanged.
            var result = DateHelper.GetDateOfBirthByIdCode(idCode);
            return await Task.FromResult(result);
        }
        catch (ArgumentException ex)
        {
            throw new UserFriendlyException(ex.Message);
        }
    }

    /// <summary>
    /// 根据出生日期获取年龄
    /// </summary>
    /// <param name="birthDate">出生日期</param>
    /// <returns>年龄</returns>
    public int GetAgeByBirthDate(DateOnly birthDate)
    {
        return DateHelper.GetAgeByBirthDate(birthDate);
    }

    /// <summary>
    /// 将中文日期格式统一转换为 yyyy-MM-dd 格式
    /// 支持格式：当前日期、今天、昨天、明天、本周一、下周二、上周三、上个月、这个月、下个月、明年、今年、去年、大前天、大后天等
    /// </summary>
    /// <param name="chineseDate">中文日期字符串</param>
    /// <returns>统一格式的日期字符串</returns>
    public string ConvertChineseDate(string chineseDate)
    {
        return DateHelper.ConvertChineseDate(chineseDate);
    }

    /// <summary>
    /// 将标准日期格式(yyyy-MM-dd)转换为简化的日期格式
    /// 支持格式：年月日、年月、月日、月、日
    /// </summary>
    /// <param name="standardDate">标准日期格式字符串(yyyy-MM-dd)</param>
    /// <param name="format">需要提取的格式，支持：yyyyMMdd, yyyyMM, MMdd, M, d</param>
    /// <returns>简化格式的日期字符串</returns>
    public string ConvertStandardDate(string standardDate, string? format = null)
    {
        return DateHelper.ConvertStandardDate(standardDate, format);
    }

    /// <summary>
    /// 解密对象中标记了 EncryptionAttribute 的属性
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="objects">要解密的对象列表</param>
    /// <returns>解密后的对象</returns>
    public List<T> DecryptObject<T>(List<T> objects)
    {
        // A null or empty input returns a new empty list, not the caller's instance.
        if (objects == null || objects.Count == 0)
        {
            return [];
        }

        var type = typeof(T);

        // GetOrAdd's factory can run more than once when two threads miss at the same time. Both
        // runs compute the same array, so whichever is stored is equivalent.
        var encryptedProps = _decryptPropsCache.GetOrAdd(type,
            t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite
                    && p.PropertyType == typeof(string)
                    && p.GetIndexParameters().Length == 0
                    && p.IsDefined(typeof(EncryptionAttribute), inherit: true))
                .ToArray());

        if (encryptedProps is null || encryptedProps.Length == 0)
        {
            return objects;
        }

        // Objects are changed in place, and the same list instance is returned. Null entries are
        // skipped.
        foreach (var obj in objects)
        {
            if (obj is null) continue;

            foreach (var prop in encryptedProps)
            {
                try
                {
                    var value = prop.GetValue(obj) as string;
                    if (string.IsNullOrWhiteSpace(value)) continue;

                    try
                    {
                        // A value is written back only when Decrypt returns something non-null and
                        // different from the input. When Decrypt throws, for example on text that
                        // was never encrypted, the property keeps its current value. The outer
                        // catch covers getter and setter failures.
                        var decrypted = _stringEncryptionService.Decrypt(value);
                        if (decrypted != null && decrypted != value)
                            prop.SetValue(obj, decrypted);
                    }
                    catch
                    {
                        // 解密失败则忽略
                    }
                }
                catch
                {
                    // 跳过无法读取/设置的属性
                }
            }
        }

        return objects;
    }

    /// <summary>
    /// 解密单个对象中标记了 EncryptionAttribute 的属性
    /// </summary>
    public T DecryptObject<T>(T obj)
    {
        // A null object is returned unchanged.
        if (obj is null)
        {
            return obj!;
        }

        // Uses the static type T, not obj.GetType(). Marked properties declared only on a derived
        // runtime type are therefore not decrypted when the call is typed as the base. This
        // overload shares cache entries with the list overload.
        var encryptedProps = _decryptPropsCache.GetOrAdd(typeof(T),
            t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite
                    && p.PropertyType == typeof(string)
                    && p.GetIndexParameters().Length == 0
                    && p.IsDefined(typeof(EncryptionAttribute), inherit: true))
                .ToArray());

        if (encryptedProps is null || encryptedProps.Length == 0)
        {
            return obj;
        }

        foreach (var prop in encryptedProps)
        {
            try
            {
                var value = prop.GetValue(obj) as string;
                if (string.IsNullOrWhiteSpace(value)) continue;

                try
                {
                    var decrypted = _stringEncryptionService.Decrypt(value);
                    if (decrypted != null && decrypted != value)
                        prop.SetValue(obj, decrypted);
                }
                catch
                {
                    // 解密失败则忽略
                }
            }
            catch
            {
                // 跳过无法读取/设置的属性
            }
        }

        return obj;
    }
}
