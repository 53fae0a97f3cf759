// 替身：代替 NuGet 未提供的 ABP 模块（Volo.Abp.Ddd.Application 等）。本程序集只含 src/ 调用的成员，
// 由这一个模块统一注册：约定注册（类名以接口名去掉 I 结尾）+ 内存仓储 + 应用服务的 LazyServiceProvider 注入。
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;

namespace Volo.Abp.Application;

public class AbpDddApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // 每个实体类型一个内存存储，随应用生命周期存在。
        context.Services.AddSingleton(typeof(IRepository<,>), typeof(MemoryRepository<,>));
        context.Services.AddLocalization();
    }

    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        // ABP 通过 Autofac 属性注入 LazyServiceProvider；这里改为工厂创建应用服务后赋值。
        var appServices = context.Services
            .Where(d => d.ImplementationType is { IsAbstract: false } t && typeof(IApplicationService).IsAssignableFrom(t))
            .ToList();
        // Only descriptors with an ImplementationType are rewrapped, so factory or instance
        // registrations keep a null LazyServiceProvider, whereas ABP fills it by property
        // injection.
        foreach (var descriptor in appServices)
        {
            var implementationType = descriptor.ImplementationType!;
            context.Services.Remove(descriptor);
            context.Services.Add(new ServiceDescriptor(descriptor.ServiceType, sp =>
            {
                var service = ActivatorUtilities.CreateInstance(sp, implementationType);
                implementationType.GetProperty(nameof(ApplicationService.LazyServiceProvider))!
                    .SetValue(service, sp.GetRequiredService<IAbpLazyServiceProvider>());
                return service;
            }, descriptor.Lifetime));
        }
    }
}
