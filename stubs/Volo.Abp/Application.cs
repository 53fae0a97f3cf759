// 替身：代替 NuGet 未提供的 ABP 模块 Volo.Abp.Ddd.Application（DTO 与 CRUD 应用服务基类），仅含 src/ 调用的成员。
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Dtos
{
    public interface IEntityDto<TKey>
    {
        TKey Id { get; set; }
    }

    public interface ILimitedResultRequest
    {
        int MaxResultCount { get; set; }
    }

    public interface IPagedResultRequest : ILimitedResultRequest
    {
        int SkipCount { get; set; }
    }

    public interface ISortedResultRequest
    {
        string? Sorting { get; set; }
    }

    public class PagedResultDto<T>
    {
        public long TotalCount { get; set; }

        public IReadOnlyList<T> Items { get; set; }

        public PagedResultDto(long totalCount, IReadOnlyList<T> items)
        {
            TotalCount = totalCount;
            Items = items;
        }
    }
}

namespace Volo.Abp.Application.Services
{
    using Volo.Abp.Application.Dtos;

    public interface IApplicationService : IRemoteService
    {
    }

    /// <summary>
    /// 应用服务基类：LazyServiceProvider 由 AbpDddApplicationModule 在创建服务时赋值。
    /// </summary>
    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = null!;

        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();

        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();

        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();

        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
    }

    /// <summary>
    /// CRUD 应用服务基类（替身）：读取、删除与映射；授权检查一律放行。
    /// </summary>
    public abstract class CrudAppService<TEntity, TGetOutputDto, TGetListOutputDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        : ApplicationService
        where TEntity : class, IEntity<TKey>
        where TGetOutputDto : IEntityDto<TKey>
        where TGetListOutputDto : IEntityDto<TKey>
    {
        protected IRepository<TEntity, TKey> Repository { get; }

        protected IRepository<TEntity, TKey> ReadOnlyRepository => Repository;

        protected CrudAppService(IRepository<TEntity, TKey> repository)
        {
            Repository = repository;
        }

        public virtual async Task<TGetOutputDto> GetAsync(TKey id)
        {
            await CheckGetPolicyAsync();
            return MapToGetOutputDto(await GetEntityByIdAsync(id));
        }

        public virtual async Task DeleteAsync(TKey id)
        {
            await CheckDeletePolicyAsync();
            // The entity is loaded first, so a missing id throws here, while ABP's CrudAppService
            // deletes by id and returns quietly when nothing matches.
            await Repository.DeleteAsync(await GetEntityByIdAsync(id));
        }

        protected virtual Task CheckGetPolicyAsync() => Task.CompletedTask;

        protected virtual Task CheckDeletePolicyAsync() => Task.CompletedTask;

        protected virtual Task CheckCreatePolicyAsync() => Task.CompletedTask;

        protected virtual Task<TEntity> GetEntityByIdAsync(TKey id) => Repository.GetAsync(id);

        protected virtual TGetOutputDto MapToGetOutputDto(TEntity entity) => ObjectMapper.Map<TEntity, TGetOutputDto>(entity);

        /// <summary>
        /// 多租户实体取当前用户的租户。
        /// </summary>
        protected virtual void TryToSetTenantId(TEntity entity)
        {
            // The tenant is taken from CurrentUser.TenantId, whereas ABP uses CurrentTenant.Id.
            if (entity is IMultiTenant && CurrentUser.TenantId.HasValue)
            {
                entity.GetType().GetProperty(nameof(IMultiTenant.TenantId))?.SetValue(entity, CurrentUser.TenantId);
            }
        }
    }
}
