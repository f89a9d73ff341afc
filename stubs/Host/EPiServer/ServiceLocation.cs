/*
 * Stand-in for the host's service registration (EPiServer.ServiceLocation): the attribute that marks a
 * class as the implementation of a service, and the scan that registers every marked class of an assembly.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation;

public enum ServiceInstanceScope
{
    Transient
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ServiceConfigurationAttribute(Type? serviceType = null) : Attribute
{
    public Type? ServiceType { get; } = serviceType;

    public ServiceInstanceScope Lifecycle { get; set; } = ServiceInstanceScope.Transient;
}

public static class ServiceConfigurationScanner
{
    /// <summary>Registers each [ServiceConfiguration] class of the assemblies, as the host does at start.</summary>
    public static IServiceCollection AddServiceConfigurations(this IServiceCollection services, params Assembly[] assemblies)
    {
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract))
        {
            foreach (var attribute in type.GetCustomAttributes<ServiceConfigurationAttribute>())
            {
                services.Add(new ServiceDescriptor(attribute.ServiceType ?? type, type, ServiceLifetime.Transient));
            }
        }

        return services;
    }
}
