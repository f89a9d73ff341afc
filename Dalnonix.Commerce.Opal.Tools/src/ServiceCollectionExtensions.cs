/*
 * The add-on's registration, called by the host at start: the access guard, the services the tools
 * need, and every tool class of this assembly with the tool SDK.
 */
using System.Reflection;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Commerce.Opal.Tools;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDalnonixCommerceOpalTools(this IServiceCollection services)
    {
        services.AddMemoryCache();
        services.AddSingleton<CommerceToolGuard>();
        services.AddHttpClient<GraphApiClient>();
        // Two Core classes implement ISiteUrlResolver; the applications one wins over the scan's order.
        services.AddTransient<ISiteUrlResolver, ApplicationSiteUrlResolver>();
        foreach (var tool in typeof(ServiceCollectionExtensions).Assembly.GetTypes()
                     .Where(t => t.GetMethods().Any(m => m.GetCustomAttribute<OpalToolAttribute>() is not null)))
        {
            services.AddOpalTool(tool);
        }

        return services;
    }
}
