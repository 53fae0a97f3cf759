namespace Oblalix.Web.Foundation;

/// <summary>
/// 可能为空的查询结果：找不到记录时 HasResult 为 false
/// </summary>
public class OptionalResult<T>
{
    public bool HasResult { get; set; } = true;

    public T? Result { get; set; }
}
