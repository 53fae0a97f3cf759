/*
 * Extends ABP's CRUD application service with four additions: a detail lookup that reports a
 * missing entity instead of throwing, deletes that pick hard or soft deletion per entity, a
 * batched bulk insert, and a helper that runs work inside its own unit of work. Create and update
 * inputs reuse the get-output DTO type. Both delete paths call the overridable
 * ShouldHardDeleteAsync, so a subclass decides per entity how a row is removed. Helper services
 * are resolved through LazyServiceProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Microsoft.AspNetCore.Mvc;
using System.Collections;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Data;
 
using Volo.Abp;
using Volo.Abp.VirtualFileSystem;
using Volo.Abp.Threading;
using Volo.Abp.Uow;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Domain.Entities;
using Volo.Abp.ObjectMapping;
using Microsoft.Extensions.Logging;
 
 
namespace Oblalix.Web.Foundation;

/// <summary>
/// 常用提供方法
/// </summary>
public interface IOneAppService<TKey>:IApplicationService
{
    Task<int> DeleteManyAsync(IEnumerable<TKey> ids);
}



/// <summary>
/// TEntity must implement ISoftDelete so that the non-hard branch of deletion can mark rows as
/// deleted instead of removing them.
/// </summary>
public abstract class OneAppService<TEntity, TGetOutputDto, TGetListOutputDto,  TKey, TGetListInput> : CrudAppService<TEntity, TGetOutputDto, TGetListOutputDto, TKey, TGetListInput, TGetOutputDto, TGetOutputDto>, IOneAppService<TKey>
where TEntity : class, IEntity<TKey>, ISoftDelete
where TGetOutputDto : IEntityDto<TKey>
where TGetListOutputDto : IEntityDto<TKey>
{
    /// <summary>
    /// 通过LazyServiceProvider获取AppHelper
    /// </summary>
    public IAppAssistant AppHelper => LazyServiceProvider.LazyGetRequiredService<IAppAssistant>();
    /// <summary>
    /// 通过LazyServiceProvider获取FakeHelper
    /// </summary>
    public IFakeHelper FakeHelper => LazyServiceProvider.LazyGetRequiredService<IFakeHelper>();

    /// <summary>
    /// 通过LazyServiceProvider获取DistributedEventBus
    /// </summary>
    protected IDistributedEventBus DistributedEventBus => LazyServiceProvider.LazyGetRequiredService<IDistributedEventBus>();

    /// <summary>
    /// 通过LazyServiceProvider获取VirtualFileProvider
    /// </summary>
    public IVirtualFileProvider VirtualFileProvider => LazyServiceProvider.LazyGetRequiredService<IVirtualFileProvider>();




    protected OneAppService(IRepository<TEntity, TKey> repository) : base(repository)
    {
    }






    /// <summary>
    /// 这个是多个菜单用的授权，子类可以用_ = MenuPolicyName;来强制子类的评估一次
    /// 这样权限会显示在js里面。
    /// </summary>
    protected virtual string? MenuPolicyName { get; set; }



    /// <summary>
    /// 映射实体类列表至输出列表
    /// </summary>
    /// <param name="entities">需要映射的实体</param>
    /// <returns>输出实体列表</returns>
    protected virtual List<TGetOutputDto> MapToGetOutputDtoList(List<TEntity> entities)
    {
        return ObjectMapper
            .Map<List<TEntity>, List<TGetOutputDto>>(entities);
    }


    /// <summary>
    /// 根据ID获取实体。
    /// </summary>
    /// <param name="id">主键</param>
    /// <returns>实体Dto</returns>
    [HttpGet]
    [RemoteService(IsEnabled = false)]
    public override async Task<TGetOutputDto> GetAsync(TKey id)
    {
        // Remote access is disabled, so this method is not exposed as an endpoint. Remote callers
        // use GetDetailAsync, which avoids the not-found exception thrown by the base lookup.
        return await base.GetAsync(id);
    }

     
    [HttpGet]
    [RemoteService(IsEnabled = true)]
    public virtual async Task<OptionalResult<TGetOutputDto>> GetDetailAsync(TKey id)
    {
        // The get policy is checked before any query runs.
        await CheckGetPolicyAsync();

        var queryable = await ReadOnlyRepository.GetQueryableAsync();
        var query = queryable.Where(x=>x.Id.Equals(id));

        TEntity? entity = await AsyncExecuter.FirstOrDefaultAsync(query);
        var result = new OptionalResult<TGetOutputDto>();
        // A missing id yields HasResult false with a default Result instead of an exception.
        if (entity==null)
        {
            result.HasResult = false;
            result.Result=default(TGetOutputDto);
        }
        else
        {
            result.Result = MapToGetOutputDto(entity); 
        }
        return result;
    }



    /// <summary>
    /// 通过实体判断是否硬删除，可复写。
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    protected virtual Task<bool> ShouldHardDeleteAsync(TEntity entity)
    {
        // The default hard-deletes every entity, so soft deletion only happens when a subclass
        // overrides this method.
        return Task.FromResult(true);
    }




    /// <summary>
    /// 根据ID删除指定的记录
    /// </summary>
    /// <param name="id">ID</param>
    /// <returns>异步操作</returns>
    [HttpDelete]
    [RemoteService(IsEnabled = true)]
    public override async Task DeleteAsync(TKey id)
    {
        await CheckDeletePolicyAsync();

        // The base lookup throws when no entity has this id, so a missing id fails here rather
        // than being ignored.
        var entity = await GetEntityByIdAsync(id);
        if (await ShouldHardDeleteAsync(entity))
        {
            await Repository.HardDeleteAsync(entity);
        }
        else
        {
            await Repository.DeleteAsync(entity);
        }
    }

    /// <summary>
    /// 删除多条
    /// </summary>
    /// <param name="ids">ID数组</param>
    /// <returns>异步操作</returns>
    [HttpPost]
    [RemoteService(IsEnabled = true)]
    public virtual async Task<int> DeleteManyAsync(IEnumerable<TKey> ids)
    {
        await CheckDeletePolicyAsync();
        
        // The null check runs after the policy check, so an unauthorized caller is rejected before
        // its arguments are validated.
        ArgumentNullException.ThrowIfNull(ids);
        // Duplicates collapse before querying, so [5, 5, 7] becomes [5, 7]. An empty list returns
        // 0 without touching the database.
        var idList = ids.Distinct().ToList();
        if (idList.Count == 0)
            return 0;      

        IQueryable<TEntity> queryable = await Repository.GetQueryableAsync();
        // Ids with no matching row are skipped silently. For example, ids [5, 7, 9] with 9 absent
        // returns 2.
        var entities = await AsyncExecuter.ToListAsync(queryable.Where(x=>idList.Contains(x.Id)));

        var realDeleteCount = 0;

        foreach (var entity in entities)
        {
            if (await ShouldHardDeleteAsync(entity))
            {
                await Repository.HardDeleteAsync(entity);
            }
            else
            {
                await Repository.DeleteAsync(entity);
            }

            // Each entity is counted once, whether it was hard or soft deleted.
            realDeleteCount += 1;
        }


        return realDeleteCount;
    }



    /// <summary>
    /// Subclasses can override this value to change how many rows go into each insert call.
    /// </summary>
    protected virtual  int CreateManyBatchSize => 100;
    
    /// <summary>
    /// 批量插入，不返回Ids,如果需要返回ids，请单独继承实现。
    /// </summary>
    /// <param name="createInputs"></param>
    /// <returns></returns>
    [HttpPost]
    [RemoteService(IsEnabled = true)]
    public virtual async Task<int> CreateManyItemAsync(IEnumerable<TGetOutputDto> createInputs)
    {
        await CheckCreatePolicyAsync();
        // A null input is mapped as an empty collection.
        var entities=ObjectMapper.Map<IEnumerable<TGetOutputDto>, List<TEntity>>(createInputs??[]);  
        if(entities==null)
            entities=[];


        foreach (var entity in entities)
        {
            // The tenant is set before insertion so that each row carries the current tenant.
            TryToSetTenantId(entity);
        }
         
          
        if (entities.Count==0)
            return 0;

        for (var i = 0; i < entities.Count; i += CreateManyBatchSize)
        {
            // Math.Min trims the final batch. With 250 entities and a size of 100, the ranges are
            // (0, 100), (100, 100) and (200, 50).
            var batchEntities = entities.GetRange(i, Math.Min(CreateManyBatchSize, entities.Count-i));
            // autoSave saves each batch as it is inserted. Generated ids are not collected or
            // returned.
            await Repository.InsertManyAsync(batchEntities, autoSave:true);
        }

        
        // The result is the number of mapped entities, not a count reported by the database.
        return entities.Count;
    }
    
    
    protected async Task TryTransactionAsync(Func<Task> action, bool isTransactional = true,IsolationLevel? isolationLevel = IsolationLevel.RepeatableRead,int? timeout=default)
    {
        var options = new AbpUnitOfWorkOptions
        {
            IsTransactional = isTransactional,
            IsolationLevel = isolationLevel,
            Timeout = timeout
        };
        // Passing true for requiresNew starts a separate unit of work even when one is already
        // active, so this work commits or rolls back on its own.
        using var uow = UnitOfWorkManager.Begin(options, true);
        try
        {
            await action();
            // The commit happens only after the action finishes without throwing.
            await uow.CompleteAsync();
        }
        catch (Exception ex)
        {
            // Any failure rolls back the unit of work and is rethrown as a UserFriendlyException.
            // That exception has code 50520008, is logged at Warning level, and includes the
            // original message.
            await uow.RollbackAsync();
            throw new UserFriendlyException("事务执行异常:" + ex.Message, "50520008", null, null, LogLevel.Warning);
        }
    }

}
