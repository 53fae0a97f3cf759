// 替身：代替 NuGet 未提供的 ABP 模块（Security、Users、Validation、Uow、DistributedLocking、Linq、ObjectMapping、
// EventBus、VirtualFileSystem），仅含 src/ 调用的成员。登录替身：从 Thread.CurrentPrincipal 的声明读取当前用户。
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Security.Claims;
using AutoMapper;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Security.Encryption
{
    public interface IStringEncryptionService
    {
        string Encrypt(string plainText, string? passPhrase = null, byte[]? salt = null);

        string? Decrypt(string cipherText, string? passPhrase = null, byte[]? salt = null);
    }

    public class AbpStringEncryptionOptions
    {
        public string? DefaultPassPhrase { get; set; } = "StandInDefaultPassPhrase";

        public byte[]? DefaultSalt { get; set; }
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
        Guid? TenantId { get; }
        string? UserName { get; }
        string? Name { get; }
        string? PhoneNumber { get; }
        string? Email { get; }

        Claim? FindClaim(string claimType);
    }

    /// <summary>
    /// 当前用户（登录替身）：Id = NameIdentifier，TenantId = GroupSid，UserName = Name，Name = GivenName，
    /// PhoneNumber = MobilePhone，Email = Email（均为 ClaimTypes）。
    /// </summary>
    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        public Guid? Id => ToGuid(FindClaim(ClaimTypes.NameIdentifier));
        public Guid? TenantId => ToGuid(FindClaim(ClaimTypes.GroupSid));
        public string? UserName => FindClaim(ClaimTypes.Name)?.Value;
        public string? Name => FindClaim(ClaimTypes.GivenName)?.Value;
        public string? PhoneNumber => FindClaim(ClaimTypes.MobilePhone)?.Value;
        public string? Email => FindClaim(ClaimTypes.Email)?.Value;

        /// <summary>
        /// Claims come from Thread.CurrentPrincipal, while ABP reads them through
        /// ICurrentPrincipalAccessor, which in ASP.NET Core follows the request's HttpContext.User.
        /// </summary>
        public Claim? FindClaim(string claimType) =>
            (Thread.CurrentPrincipal as ClaimsPrincipal)?.FindFirst(claimType);

        private static Guid? ToGuid(Claim? claim) => Guid.TryParse(claim?.Value, out var id) ? id : null;
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser) =>
            currentUser.Id ?? throw new AbpException("当前用户未登录，没有用户 Id");
    }
}

namespace Volo.Abp.Validation
{
    public class AbpValidationException : AbpException
    {
        public IList<ValidationResult> ValidationErrors { get; }

        public AbpValidationException(string message, IList<ValidationResult> validationErrors) : base(message)
        {
            ValidationErrors = validationErrors;
        }
    }

    public interface IObjectValidator
    {
        Task ValidateAsync(object validatingObject, string? name = null, bool allowNull = false);
    }

    /// <summary>
    /// 用 DataAnnotations 校验全部属性，失败时抛出 AbpValidationException。
    /// </summary>
    public class ObjectValidator : IObjectValidator, ITransientDependency
    {
        public Task ValidateAsync(object validatingObject, string? name = null, bool allowNull = false)
        {
            if (validatingObject == null)
            {
                return allowNull ? Task.CompletedTask : throw new ArgumentNullException(name ?? nameof(validatingObject));
            }

            var errors = new List<ValidationResult>();
            if (!Validator.TryValidateObject(validatingObject, new ValidationContext(validatingObject), errors, true))
            {
                throw new AbpValidationException("对象校验未通过", errors);
            }

            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.Uow
{
    public class AbpUnitOfWorkOptions
    {
        public bool IsTransactional { get; set; }
        public IsolationLevel? IsolationLevel { get; set; }
        public int? Timeout { get; set; }
    }

    public interface IUnitOfWork : IDisposable
    {
        bool IsCompleted { get; }
        bool IsRolledBack { get; }

        Task CompleteAsync(CancellationToken cancellationToken = default);

        Task RollbackAsync(CancellationToken cancellationToken = default);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork? Current { get; }

        IUnitOfWork Begin(AbpUnitOfWorkOptions options, bool requiresNew = false);
    }

    public static class UnitOfWorkManagerExtensions
    {
        public static IUnitOfWork Begin(this IUnitOfWorkManager unitOfWorkManager, bool requiresNew = false,
            bool isTransactional = false, IsolationLevel? isolationLevel = null, int? timeout = null) =>
            unitOfWorkManager.Begin(new AbpUnitOfWorkOptions
            {
                IsTransactional = isTransactional,
                IsolationLevel = isolationLevel,
                Timeout = timeout
            }, requiresNew);
    }

    /// <summary>
    /// 工作单元（替身）：不开数据库事务，只记录提交或回滚。
    /// </summary>
    public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
    {
        private readonly AsyncLocal<UnitOfWork?> _current = new();

        public IUnitOfWork? Current => _current.Value;

        /// <summary>
        /// The options and requiresNew are ignored: every call nests a new unit over the current
        /// one. ABP instead reuses an active unit as a child when requiresNew is false.
        /// </summary>
        public IUnitOfWork Begin(AbpUnitOfWorkOptions options, bool requiresNew = false)
        {
            var unitOfWork = new UnitOfWork(this, _current.Value);
            _current.Value = unitOfWork;
            return unitOfWork;
        }

        private class UnitOfWork(UnitOfWorkManager manager, UnitOfWork? outer) : IUnitOfWork
        {
            public bool IsCompleted { get; private set; }
            public bool IsRolledBack { get; private set; }

            public Task CompleteAsync(CancellationToken cancellationToken = default)
            {
                IsCompleted = true;
                return Task.CompletedTask;
            }

            public Task RollbackAsync(CancellationToken cancellationToken = default)
            {
                IsRolledBack = true;
                return Task.CompletedTask;
            }

            public void Dispose() => manager._current.Value = outer;
        }
    }
}

namespace Volo.Abp.DistributedLocking
{
    public interface IAbpDistributedLock
    {
        Task<IAbpDistributedLockHandle?> TryAcquireAsync(string name, TimeSpan timeout = default, CancellationToken cancellationToken = default);
    }

    public interface IAbpDistributedLockHandle : IAsyncDisposable
    {
    }

    /// <summary>进程内的锁：每个名称一个信号量，超时拿不到时返回 null。</summary>
    public class LocalAbpDistributedLock : IAbpDistributedLock, ISingletonDependency
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new();

        public async Task<IAbpDistributedLockHandle?> TryAcquireAsync(string name, TimeSpan timeout = default, CancellationToken cancellationToken = default)
        {
            var semaphore = _semaphores.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
            return await semaphore.WaitAsync(timeout, cancellationToken) ? new Handle(semaphore) : null;
        }

        private sealed class Handle(SemaphoreSlim semaphore) : IAbpDistributedLockHandle
        {
            public ValueTask DisposeAsync()
            {
                semaphore.Release();
                return ValueTask.CompletedTask;
            }
        }
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);

        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);

        Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// 同步执行查询，查询提供程序的异常原样抛出。
    /// </summary>
    public class AsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        public Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) =>
            Task.FromResult(queryable.Count());

        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) =>
            Task.FromResult(queryable.ToList());

        public Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) =>
            Task.FromResult(queryable.FirstOrDefault());
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }

    /// <summary>
    /// 交给 AutoMapper：按同名属性映射，集合按元素映射。
    /// </summary>
    public class AutoMapperObjectMapper : IObjectMapper, ISingletonDependency
    {
        private readonly ConcurrentDictionary<(Type, Type), IMapper> _mappers = new();

        /// <summary>
        /// A map is built on first use for each element-type pair, matching members by name. ABP
        /// maps only pairs declared in AutoMapper profiles and throws for any other pair.
        /// </summary>
        public TDestination Map<TSource, TDestination>(TSource source)
        {
            var mapper = _mappers.GetOrAdd((ElementType(typeof(TSource)), ElementType(typeof(TDestination))),
                pair => new MapperConfiguration(cfg => cfg.CreateMap(pair.Item1, pair.Item2))
                    .CreateMapper());
            return mapper.Map<TSource, TDestination>(source);
        }

        private static Type ElementType(Type type) =>
            type != typeof(string) && type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type)
                ? type.GetGenericArguments()[0]
                : type;
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    /// <summary>
    /// It declares no members, so nothing can be published through it, unlike ABP's bus, which has
    /// PublishAsync.
    /// </summary>
    public interface IDistributedEventBus
    {
    }
}

namespace Volo.Abp.VirtualFileSystem
{
    public interface IVirtualFileProvider
    {
    }
}
