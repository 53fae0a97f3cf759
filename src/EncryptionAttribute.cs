namespace Oblalix.Web.Foundation;

/// <summary>
/// 标记加密存储的字符串属性，DecryptObject 会解密这些属性
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class EncryptionAttribute : Attribute
{
}
