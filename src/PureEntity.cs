/*
 * Base class for entities with a key and an optional tenant id but no audit fields.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Oblalix.Web.Foundation;

/// <summary>
/// 无法审计的实体，用于处理初始化数据或不需要记录审计的场景。
/// </summary>
public abstract class PureEntity<TKey> : Entity<TKey>, IMultiTenant
{
    [DefaultValue(null)]
    [Display(Name = "租户id")]
    [Comment("租户id")]
    public Guid? TenantId { get; set; }

    /// <summary>
    /// Id is overridden to carry Display and EF Core Comment metadata; the setter stays protected.
    /// </summary>
    [DefaultValue(null)]
    [Display(Name = "记录id")]
    [Comment("记录id")]
    public override TKey Id { get; protected set; }

    protected PureEntity()
    {
    }

    protected PureEntity(TKey id) : base(id)
    {
    }
}
