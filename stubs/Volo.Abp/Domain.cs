// 替身：代替 NuGet 未提供的 ABP 模块 Volo.Abp.Ddd.Domain / Volo.Abp.Data / Volo.Abp.MultiTenancy（实体基类与内存仓储），仅含 src/ 调用的成员。
using System.Reflection;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.Data
{
    public class ExtraPropertyDictionary : Dictionary<string, object?>
    {
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }
}

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity<TKey>
    {
        TKey Id { get; }
    }

    public abstract class Entity<TKey> : IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; } = default!;

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }
    }

    public abstract class AggregateRoot<TKey> : Entity<TKey>
    {
        public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");

        public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();

        protected AggregateRoot()
        {
        }

        protected AggregateRoot(TKey id) : base(id)
        {
        }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    public abstract class FullAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, ISoftDelete
    {
        public virtual bool IsDeleted { get; set; }

        public virtual Guid? DeleterId { get; set; }

        public virtual DateTime? DeletionTime { get; set; }

        public virtual DateTime? LastModificationTime { get; set; }

        public virtual Guid? LastModifierId { get; set; }

        public virtual DateTime CreationTime { get; set; }

        public virtual Guid? CreatorId { get; set; }

        protected FullAuditedAggregateRoot()
        {
        }

        protected FullAuditedAggregateRoot(TKey id) : base(id)
        {
        }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();

        Task<TEntity> GetAsync(TKey id);

        Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

        Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
    }

    public static class RepositoryExtensions
    {
        /// <summary>
        /// 物理删除软删除实体。
        /// </summary>
        public static Task HardDeleteAsync<TEntity, TKey>(this IRepository<TEntity, TKey> repository, TEntity entity)
            where TEntity : class, IEntity<TKey>, ISoftDelete
        {
            return ((MemoryRepository<TEntity, TKey>)repository).HardDeleteAsync(entity);
        }
    }

    /// <summary>
    /// 内存仓储：每个实体类型一份存储；软删除的实体不出现在查询里。
    /// </summary>
    public class MemoryRepository<TEntity, TKey> : IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        private readonly List<TEntity> _store = new();

        public Task<IQueryable<TEntity>> GetQueryableAsync()
        {
            lock (_store)
            {
                // Queries run over a copy taken under the lock, so entities added later are
                // missing from a queryable already obtained, unlike ABP's deferred database query.
                return Task.FromResult(_store.Where(e => e is not ISoftDelete { IsDeleted: true }).ToList().AsQueryable());
            }
        }

        public async Task<TEntity> GetAsync(TKey id)
        {
            // A missing or soft-deleted id throws a plain AbpException here, whereas ABP throws
            // EntityNotFoundException.
            return (await GetQueryableAsync()).FirstOrDefault(e => e.Id!.Equals(id))
                ?? throw new AbpException($"未找到实体：{typeof(TEntity).Name}，Id = {id}");
        }

        public Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            if (entity is ISoftDelete)
            {
                // Only IsDeleted is set and the entity stays in the store, while ABP's soft delete
                // also records DeletionTime and DeleterId.
                entity.GetType().GetProperty(nameof(ISoftDelete.IsDeleted))!.SetValue(entity, true);
                return Task.CompletedTask;
            }

            return HardDeleteAsync(entity);
        }

        public Task HardDeleteAsync(TEntity entity)
        {
            lock (_store)
            {
                _store.Remove(entity);
            }

            return Task.CompletedTask;
        }

        public Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            lock (_store)
            {
                foreach (var entity in entities)
                {
                    // Guid 主键未赋值时生成新 Id。
                    if (entity.Id is Guid id && id == Guid.Empty)
                    {
                        typeof(TEntity).GetProperty(nameof(IEntity<TKey>.Id), BindingFlags.Public | BindingFlags.Instance)!
                            .SetValue(entity, Guid.NewGuid());
                    }

                    // CreationTime and CreatorId are left untouched, unlike ABP, which fills them
                    // on insert for audited entities.
                    _store.Add(entity);
                }
            }

            return Task.CompletedTask;
        }
    }
}
