/*
 * Base class for aggregate roots that use ABP's full audit fields, overriding them to attach
 * Display names and EF Core column comments. The deletion and modification members carry
 * NotMapped, so EF Core keeps no columns for them. Creation time, creator, tenant, id, concurrency
 * stamp and extra properties stay mapped.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Oblalix.Web.Foundation;

/// <summary>
/// 污染实体-可审计的实体
/// </summary>
public abstract class WeFullAuditedEntity<TKey> : FullAuditedAggregateRoot<TKey>, IMultiTenant
{
    [NotMapped]
    [DefaultValue(false)]
    [Display(Name = "是否删除")]
    [Comment("是否删除")]
    public override bool IsDeleted { get; set; }

    [NotMapped]
    [DefaultValue(null)]
    [Display(Name = "删除人id")]
    [Comment("删除人id")]
    public override Guid? DeleterId { get; set; }

    [NotMapped]
    [DefaultValue(null)]
    [Display(Name = "删除时间")]
    [Comment("删除时间")]
    public override DateTime? DeletionTime { get; set; }

    [NotMapped]
    [DefaultValue(null)]
    [Display(Name = "最后修改时间")]
    [Comment("最后修改时间")]
    public override DateTime? LastModificationTime { get; set; }

    [NotMapped]
    [DefaultValue(null)]
    [Display(Name = "最后修改人id")]
    [Comment("最后修改人id")]
    public override Guid? LastModifierId { get; set; }

    /// <summary>
    /// CreationTime stays mapped and has no DefaultValue attribute, unlike the modification and
    /// deletion members.
    /// </summary>
    [Display(Name = "创建时间")]
    [Comment("创建时间")]
    public override DateTime CreationTime { get; set; }

    [DefaultValue(null)]
    [Display(Name = "创建人id")]
    [Comment("创建人id")]
    public override Guid? CreatorId { get; set; }

    /// <summary>
    /// TenantId comes from IMultiTenant rather than the base class, so it is declared here, not
    /// overridden.
    /// </summary>
    [DefaultValue(null)]
    [Display(Name = "租户id")]
    [Comment("租户id")]
    public Guid? TenantId { get; set; }

    [Display(Name = "记录id")]
    [Comment("记录id")]
    public override TKey Id { get; protected set; }

    /// <summary>
    /// Every new instance starts with an empty string here.
    /// </summary>
    [DefaultValue(null)]
    [Display(Name = "时间戳")]
    [Comment("时间戳")]
    public override string ConcurrencyStamp { get; set; } = string.Empty;

    /// <summary>
    /// A freshly constructed entity starts with an empty dictionary rather than null.
    /// </summary>
    [DefaultValue(null)]
    [Display(Name = "附加属性")]
    [Comment("附加属性")]
    public override ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();

    protected WeFullAuditedEntity()
    {

    }

    protected WeFullAuditedEntity(TKey id) : base(id)
    {
    }
}
