/*
 * Tests the OneAppService base and the paging extensions of IAsyncQueryableExecuter against small
 * test entities. Service tests resolve SvcItemAppService, or its soft-delete and batch-recording
 * subclasses, from TestApp and work through its repository. Paging and model tests build their own
 * SQLite in-memory SvcDb. SeedAsync inserts items through CreateManyItemAsync, then loads the
 * stored entities so the delete tests can read ids and IsDeleted from them. Together the tests pin
 * tenant stamping, batch sizes, hard versus soft deletion, rollback with a friendly error,
 * sort/filter/page behaviour, and the columns and comments the entity bases map.
 */
using System.Security.Claims;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Uow;

namespace Oblalix.Web.Foundation.Tests;

public class AppServiceTests
{
    /// <summary>
    /// Full-audited entity; the model test expects only the creation, tenant and concurrency
    /// columns to be mapped from its base.
    /// </summary>
    public class SvcItem : WeFullAuditedEntity<Guid>
    {
        public string? Name { get; set; }
    }

    /// <summary>
    /// Minimal base entity; the model test expects it to map only Id and TenantId with comments.
    /// </summary>
    public class SvcPure : PureEntity<Guid>
    {
    }

    public class SvcItemDto : IEntityDto<Guid>
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public Guid? TenantId { get; set; }
    }

    /// <summary>
    /// MaxResultCount defaults to 10. Predicate holds a string filter such as Name != "A", which
    /// the paging extension applies before counting.
    /// </summary>
    public class SvcPageInput : IPagedResultRequest, ISortedResultRequest, IKeywordLookup
    {
        public int SkipCount { get; set; }
        public int MaxResultCount { get; set; } = 10;
        public string? Sorting { get; set; }
        public string? Predicate { get; set; }
    }

    /// <summary>
    /// Exposes protected base members to the tests. GetAllAsync reads every visible row through
    /// AsyncExecuter and the output mapping. RunAsync forwards to TryTransactionAsync.
    /// </summary>
    public class SvcItemAppService(IRepository<SvcItem, Guid> repository)
        : OneAppService<SvcItem, SvcItemDto, SvcItemDto, Guid, SvcPageInput>(repository)
    {
        public async Task<List<SvcItemDto>> GetAllAsync() =>
            MapToGetOutputDtoList(await AsyncExecuter.ToListAsync(await Repository.GetQueryableAsync()));

        public Task RunAsync(Func<Task> action) => TryTransactionAsync(action);
    }

    /// <summary>
    /// Returning false from ShouldHardDeleteAsync makes deletions soft: the row stays with
    /// IsDeleted set but no longer appears in GetAllAsync.
    /// </summary>
    public class SvcSoftAppService(IRepository<SvcItem, Guid> repository) : SvcItemAppService(repository)
    {
        protected override Task<bool> ShouldHardDeleteAsync(SvcItem entity) => Task.FromResult(false);
    }

    /// <summary>
    /// Wraps the injected repository so every InsertManyAsync call records its size. With
    /// CreateManyBatchSize set to 2, five items arrive as batches 2, 2 and 1.
    /// </summary>
    public class SvcBatchAppService(IRepository<SvcItem, Guid> repository) : SvcItemAppService(new SvcBatchRepository(repository))
    {
        protected override int CreateManyBatchSize => 2;
        public List<int> Batches => ((SvcBatchRepository)Repository).Batches;
    }

    /// <summary>
    /// Forwards queries, gets, deletes and inserts to the inner repository and adds only the batch
    /// log. DeleteAsync passes just the entity on.
    /// </summary>
    public class SvcBatchRepository(IRepository<SvcItem, Guid> inner) : IRepository<SvcItem, Guid>
    {
        public List<int> Batches { get; } = [];
        public Task<IQueryable<SvcItem>> GetQueryableAsync() => inner.GetQueryableAsync();
        public Task<SvcItem> GetAsync(Guid id) => inner.GetAsync(id);
        public Task DeleteAsync(SvcItem entity, bool autoSave = false, CancellationToken cancellationToken = default) => inner.DeleteAsync(entity);

        public Task InsertManyAsync(IEnumerable<SvcItem> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            // Counting enumerates the sequence once before the inner repository enumerates it
            // again, so the service must pass a re-enumerable batch.
            Batches.Add(entities.Count());
            return inner.InsertManyAsync(entities, autoSave);
        }
    }

    /// <summary>
    /// The in-memory database exists only while its connection is open. The context therefore owns
    /// an opened connection and disposes it along with itself.
    /// </summary>
    public sealed class SvcDb(SqliteConnection connection) : DbContext(new DbContextOptionsBuilder().UseSqlite(connection).Options)
    {
        public DbSet<SvcItem> Items => Set<SvcItem>();
        public DbSet<SvcPure> Pures => Set<SvcPure>();

        /// <summary>
        /// Leaves ExtraProperties out of the model; the comments and absent audit columns checked
        /// below come from the entity bases.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder builder) => builder.Entity<SvcItem>().Ignore(e => e.ExtraProperties);

        public static SvcDb Create(params string[] names)
        {
            var connection = new SqliteConnection("DataSource=:memory:");
            connection.Open();
            var db = new SvcDb(connection);
            db.Database.EnsureCreated();
            // Names are stored in the given order. The paging test seeds C, A, E, B, D so that
            // sorting is observable.
            db.Items.AddRange(names.Select(n => new SvcItem { Name = n }));
            db.SaveChanges();
            return db;
        }

        /// <summary>
        /// Disposes the context first, then its connection, which discards the in-memory database.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            connection.Dispose();
        }
    }

    /// <summary>
    /// Each character becomes one DTO's Name, so "abc" yields three DTOs.
    /// </summary>
    private static List<SvcItemDto> Dtos(string names) => names.Select(c => new SvcItemDto { Name = c.ToString() }).ToList();

    /// <summary>
    /// Uses the soft-delete subclass when soft is true, inserts one item per character, and returns
    /// the stored entities for id and IsDeleted checks.
    /// </summary>
    private static async Task<(SvcItemAppService, List<SvcItem>)> SeedAsync(IAbpApplicationWithInternalServiceProvider app, bool soft, string names)
    {
        var sp = app.ServiceProvider;
        SvcItemAppService svc = soft ? sp.GetRequiredService<SvcSoftAppService>() : sp.GetRequiredService<SvcItemAppService>();
        await svc.CreateManyItemAsync(Dtos(names));
        return (svc, (await sp.GetRequiredService<IRepository<SvcItem, Guid>>().GetQueryableAsync()).ToList());
    }

    [Fact]
    public async Task CreateMany_sets_tenant_and_detail_reads_back_as_optional()
    {
        var tenant = Guid.NewGuid();
        // GroupSid supplies the tenant. The principal is set before the app starts, and every
        // created item is expected to carry that TenantId.
        Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.GroupSid, tenant.ToString())], "Test"));
        using var app = await TestApp.StartAsync();
        var svc = app.ServiceProvider.GetRequiredService<SvcItemAppService>();

        // A null list counts as empty and creates nothing instead of throwing.
        Assert.Equal(0, await svc.CreateManyItemAsync(null!));
        Assert.Equal(2, await svc.CreateManyItemAsync(Dtos("ab")));
        var all = await svc.GetAllAsync();
        Assert.Equal(["a", "b"], all.Select(d => d.Name));
        Assert.All(all, d => Assert.Equal(tenant, d.TenantId));

        // GetDetailAsync wraps the lookup. For an unknown id, HasResult is false and Result is
        // null instead of an exception.
        var found = await svc.GetDetailAsync(all[1].Id);
        Assert.True(found.HasResult);
        Assert.Equal("b", found.Result!.Name);
        var missing = await svc.GetDetailAsync(Guid.NewGuid());
        Assert.False(missing.HasResult);
        Assert.Null(missing.Result);
    }

    [Fact]
    public async Task CreateMany_inserts_in_batches_of_the_batch_size()
    {
        using var app = await TestApp.StartAsync();
        var svc = app.ServiceProvider.GetRequiredService<SvcBatchAppService>();

        Assert.Equal(5, await svc.CreateManyItemAsync(Dtos("abcde")));
        Assert.Equal([2, 2, 1], svc.Batches);
        Assert.Equal(["a", "b", "c", "d", "e"], (await svc.GetAllAsync()).Select(d => d.Name));
    }

    [Theory, InlineData(false), InlineData(true)]
    public async Task Delete_is_hard_by_default_and_soft_when_overridden(bool soft)
    {
        using var app = await TestApp.StartAsync();
        var (svc, items) = await SeedAsync(app, soft, "ab");

        // A hard delete removes the row and leaves IsDeleted false. A soft delete sets the flag.
        // Either way, the item disappears from GetAllAsync.
        await svc.DeleteAsync(items[0].Id);

        Assert.Equal(soft, items[0].IsDeleted);
        Assert.Equal(["b"], (await svc.GetAllAsync()).Select(d => d.Name));
    }

    [Theory, InlineData(false), InlineData(true)]
    public async Task DeleteMany_counts_found_distinct_ids(bool soft)
    {
        using var app = await TestApp.StartAsync();
        var (svc, items) = await SeedAsync(app, soft, "abc");

        // The duplicate id and the unknown id are ignored, so four ids count as two deletions. An
        // empty list returns 0, and a null list throws ArgumentNullException.
        Assert.Equal(2, await svc.DeleteManyAsync([items[0].Id, items[0].Id, items[1].Id, Guid.NewGuid()]));
        Assert.Equal([soft, soft, false], items.Select(e => e.IsDeleted));
        Assert.Equal(["c"], (await svc.GetAllAsync()).Select(d => d.Name));
        Assert.Equal(0, await svc.DeleteManyAsync([]));
        await Assert.ThrowsAsync<ArgumentNullException>(() => svc.DeleteManyAsync(null!));
    }

    [Theory, InlineData(false), InlineData(true)]
    public async Task TryTransaction_completes_or_rolls_back_with_friendly_error(bool fail)
    {
        using var app = await TestApp.StartAsync();
        var svc = app.ServiceProvider.GetRequiredService<SvcItemAppService>();
        var manager = app.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
        IUnitOfWork? uow = null;
        // Captures the unit of work that is current inside the action, which proves
        // TryTransactionAsync opened one. The action then either completes or throws.
        Task Action()
        {
            uow = manager.Current;
            return fail ? throw new InvalidOperationException("boom") : Task.CompletedTask;
        }

        if (fail)
        {
            // The original message is appended to a fixed prefix and rethrown as
            // UserFriendlyException with code 50520008.
            var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => svc.RunAsync(Action));
            Assert.Equal("50520008", ex.Code);
            Assert.Equal("事务执行异常:boom", ex.Message);
        }
        else
        {
            await svc.RunAsync(Action);
        }

        // On success the unit of work is completed. On failure it is rolled back and not
        // completed.
        Assert.Equal(!fail, uow!.IsCompleted);
        Assert.Equal(fail, uow.IsRolledBack);
    }

    [Theory]
    [InlineData("Name desc", null, true, 1, 2, 5, "DC")]
    [InlineData(null, null, true, 0, 2, 5, "ED")]
    [InlineData(null, null, false, 1, 2, 5, "BC")]
    [InlineData("Name", "Name != \"A\"", true, 0, 10, 4, "BCDE")]
    public async Task Paging_counts_sorts_filters_and_pages(string? sorting, string? predicate, bool descending, int skip, int max, int total, string names)
    {
        using var app = await TestApp.StartAsync();
        using var db = SvcDb.Create("C", "A", "E", "B", "D");
        var input = new SvcPageInput { Sorting = sorting, Predicate = predicate, SkipCount = skip, MaxResultCount = max };

        var page = await app.ServiceProvider.GetRequiredService<IAsyncQueryableExecuter>()
            .ApplyPredicatePagedResultAsync(db.Items, input, x => x.Name!, descending);

        Assert.Equal(total, page.TotalCount);
        Assert.Equal(names, string.Concat(page.Items.Select(i => i.Name)));
    }

    [Fact]
    public async Task Paging_explains_untranslatable_projection_after_counting()
    {
        using var app = await TestApp.StartAsync();
        using var db = SvcDb.Create("A", "B");
        var executer = app.ServiceProvider.GetRequiredService<IAsyncQueryableExecuter>();
        var query = db.Items.Select(x => new SvcItemDto { Id = x.Id, Name = x.Name });

        // When the filter matches nothing, the count is 0 and no items are returned, so the
        // untranslatable sort on TenantId is never executed.
        var empty = await executer.ApplyPredicatePagedResultAsync(query, new SvcPageInput { Sorting = "TenantId", Predicate = "Name == \"Z\"" }, x => x.Name!);
        Assert.Equal(0, empty.TotalCount);
        Assert.Empty(empty.Items);

        // With rows to fetch, sorting on a DTO member the projection never sets cannot be
        // translated. The extension rethrows InvalidOperationException with a Chinese explanation
        // that names the DTO type and ends with the EF Core message, which is also kept as
        // InnerException.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            executer.ApplyPagedResultAsync(query, new SvcPageInput { Sorting = "TenantId" }, x => x.Name!));
        Assert.StartsWith("EF Core 无法翻译查询表达式。", ex.Message);
        Assert.Contains("'SvcItemDto'", ex.Message);
        Assert.EndsWith("原始错误: " + ex.InnerException!.Message, ex.Message);
        Assert.Contains("could not be translated", ex.InnerException.Message);
    }

    [Fact]
    public void Entity_bases_map_audit_and_tenant_columns_with_comments()
    {
        using var db = SvcDb.Create();
        // Comments are design-time annotations, so the design-time model is read instead of the
        // runtime one.
        var model = db.GetService<IDesignTimeModel>().Model;
        var item = model.FindEntityType(typeof(SvcItem))!;
        var pure = model.FindEntityType(typeof(SvcPure))!;

        // Deletion and modification audit properties are expected to be absent from the model,
        // even though the entity class inherits them.
        Assert.All(new[] { "IsDeleted", "DeleterId", "DeletionTime", "LastModificationTime", "LastModifierId" },
            name => Assert.Null(item.FindProperty(name)));
        // Each mapped base column carries a Chinese comment, and PureEntity's two columns carry
        // the same comments as their counterparts.
        Assert.Equal(["记录id", "租户id", "创建时间", "创建人id", "时间戳"],
            new[] { "Id", "TenantId", "CreationTime", "CreatorId", "ConcurrencyStamp" }.Select(n => item.FindProperty(n)?.GetComment()));
        Assert.Equal(["记录id", "租户id"], new[] { "Id", "TenantId" }.Select(n => pure.FindProperty(n)?.GetComment()));
    }
}
