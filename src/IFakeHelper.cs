namespace Oblalix.Web.Foundation;

/// <summary>
/// 假数据辅助
/// </summary>
public interface IFakeHelper
{
}
