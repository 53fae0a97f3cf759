/*
 * Plain holder for the current user's identity: user and tenant ids, login and full name, phone,
 * email and application role. It has no behavior of its own.
 */
namespace Oblalix.Web.Foundation;

/// <summary>
/// 当前用户信息
/// </summary>
public class CurrentUserInfo
{
    public Guid UserId { get; set; }

    public Guid? TenantId { get; set; }

    public string? UserName { get; set; }

    public string? PhoneNumber { get; set; }

    public string? Email { get; set; }

    public string? FullName { get; set; }

    /// <summary>应用角色（声明 app_role_code）</summary>
    public string? AppRoleType { get; set; }
}
