/*
 * Registers the host's content stand-in with a site: one content store (repository, loader, version list,
 * access rights) shared by every part of the host, the content types of every content model class, the
 * application resolver, the site definition resolver and the URL resolver.
 */
using System.Reflection;
using EPiServer.Applications;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Web.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer;

public static class ContentStandIn
{
    /// <summary>Registers the store; the content types are the concrete content classes of the host and of the given assemblies.</summary>
    public static IServiceCollection AddContentStandIn(this IServiceCollection services, params Assembly[] modelAssemblies)
    {
        var store = new InMemoryContentStore();
        services.AddSingleton(store);
        services.AddSingleton<IContentRepository>(store);
        services.AddSingleton<IContentLoader>(store);
        services.AddSingleton<IContentVersionRepository>(store);
        services.AddSingleton<IContentSecurityRepository>(store);
        var models = modelAssemblies.Prepend(typeof(InMemoryContentStore).Assembly).Distinct()
            .SelectMany(a => a.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IContent).IsAssignableFrom(t)).OrderBy(t => t.FullName));
        services.AddSingleton<IContentTypeRepository>(new ContentTypeRepository(models));
        services.AddSingleton<IApplicationResolver, RequestApplicationResolver>();
        services.AddSingleton<EPiServer.Web.ISiteDefinitionResolver, EPiServer.Web.ApplicationSiteDefinitionResolver>();
        services.AddSingleton<UrlResolver, HierarchicalUrlResolver>();
        return services;
    }

    /// <summary>The store AddContentStandIn registered, for the parts of the host that seed content into it.</summary>
    public static InMemoryContentStore GetContentStore(this IServiceCollection services) =>
        (InMemoryContentStore)services.Last(d => d.ServiceType == typeof(InMemoryContentStore)).ImplementationInstance!;

    /// <summary>The store's content types, for seeding content of a named type.</summary>
    public static IContentTypeRepository GetContentTypes(this IServiceCollection services) =>
        (IContentTypeRepository)services.Last(d => d.ServiceType == typeof(IContentTypeRepository)).ImplementationInstance!;
}
