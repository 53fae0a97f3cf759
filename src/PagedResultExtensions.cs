/*
 * Turns an IQueryable into an ABP PagedResultDto. It counts all matching rows, orders them by the
 * request's dynamic sort string or by a fallback key selector, then takes one page. A second entry
 * point first applies a dynamic LINQ predicate string from the request, so both the count and the
 * page reflect that filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Linq;

namespace Oblalix.Web.Foundation;

public static class PagedResultExtensions
{
    public static async Task<PagedResultDto<T>> ApplyPagedResultAsync<T>(
        this IAsyncQueryableExecuter asyncExecuter,
        IQueryable<T> query,
        IPagedResultRequest input,
        Expression<Func<T, object>> defaultOrder,
        bool defaultOrderDescending = true)
    {
        // The count runs before ordering and paging, so TotalCount is the full filtered total. A
        // count of zero returns at once without running the page query.
        var totalCount = await asyncExecuter.CountAsync(query);

        if (totalCount <= 0)
        {
            return new PagedResultDto<T>(0, []);
        }

        // 排序
        if (input is ISortedResultRequest sortedInput && !sortedInput.Sorting.IsNullOrWhiteSpace())
        {
            // The sort string is parsed by System.Linq.Dynamic.Core, for example "Name desc", and
            // replaces the default order entirely.
            query = query.OrderBy(sortedInput.Sorting);
        }
        else if (defaultOrder != null)
        {
            query = defaultOrderDescending
                ? query.OrderByDescending(defaultOrder)
                : query.OrderBy(defaultOrder);
        }

        // 分页（仅支持带 MaxResultCount 的请求）
        query = query
            .Skip(input.SkipCount)
            .Take(((ILimitedResultRequest)input).MaxResultCount);

        // With SkipCount 20 and MaxResultCount 10, this fetches items 21 to 30 of the ordered
        // query.
        List<T> items;
        try
        {
            items = await asyncExecuter.ToListAsync(query);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("could not be translated"))
        {
            // Only errors whose message says the expression could not be translated are rewrapped
            // with this diagnostic; every other exception propagates unchanged.
            throw new InvalidOperationException(
                "EF Core 无法翻译查询表达式。\n" +
                $"类型 '{typeof(T).Name}' 中可能包含实体上没有的属性（如 Summary、Keyword、ExtraField1 等），\n" +
                "或者在 Select 投影中遗漏了某些属性未赋值，导致 EF Core 合并表达式时产生歧义。\n" +
                "请检查该类型的属性：\n" +
                "  1. 所有属性是否在实体中都存在对应字段？不存在则删除该属性\n" +
                "  2. 若实体中有对应字段，是否在 Select 中正确赋值？\n\n" +
                $"原始错误: {ex.Message}",
                ex);
        }

        return new PagedResultDto<T>(totalCount, items);
    }

    /// <summary>
    /// 带谓词过滤的分页查询，自动从 IKeywordLookup 读取查询条件。
    /// </summary>
    public static Task<PagedResultDto<T>> ApplyPredicatePagedResultAsync<T, TInput>(
        this IAsyncQueryableExecuter asyncExecuter,
        IQueryable<T> query,
        TInput input,
        Expression<Func<T, object>> defaultOrder,
        bool defaultOrderDescending = true)
        where TInput : IPagedResultRequest, IKeywordLookup
    {
        if (!input.Predicate.IsNullOrWhiteSpace())
        {
            // The predicate is a dynamic LINQ string, trimmed and applied before the count.
            query = query.Where(input.Predicate.Trim());
        }

        return asyncExecuter.ApplyPagedResultAsync(query, input, defaultOrder, defaultOrderDescending);
    }
}
