namespace Oblalix.Web.Foundation;

/// <summary>
/// 查询条件：Predicate 为动态 LINQ 的 where 子句
/// </summary>
public interface IKeywordLookup
{
    string? Predicate { get; }
}
