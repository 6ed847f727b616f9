// Stand-in for the host platform's plugin SDK registration helpers: only the members that src/ calls.
using Microsoft.Extensions.DependencyInjection;

namespace BRAVANIA.Plugin.SDK.Registration;

/// <summary>
/// Marks the entry class that the host creates when it loads a plug-in assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class AutoRegisterAttribute : Attribute;

public static class ServiceCollectionAliasExtensions
{
    /// <summary>
    /// Registers TService as a singleton that resolves to the already registered TImplementation
    /// instance, so both types yield the same object.
    /// </summary>
    public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
        where TService : class
        where TImplementation : class, TService
    {
        ArgumentNullException.ThrowIfNull(services);
        return services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
    }
}
