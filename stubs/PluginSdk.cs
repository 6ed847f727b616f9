// Stand-in for the host platform's plugin SDK: only the members that src/ calls.
using Microsoft.Extensions.DependencyInjection;

namespace BRAVANIA.Plugin.SDK;

public interface IPluginLogger
{
    void Info(string message);
}

public sealed class PluginMetadata
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int LoadOrder { get; init; }
}

public abstract class PluginEntryBase
{
    public abstract PluginMetadata Metadata { get; }

    /// <summary>
    /// Set by the host before it initializes the module.
    /// </summary>
    public IPluginLogger? Logger { get; set; }

    public abstract void ConfigureServices(IServiceCollection services);

    /// <summary>
    /// Called by the host once the service provider is built from what ConfigureServices registered.
    /// </summary>
    public Task InitializeAsync(IServiceProvider services, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);
        return OnInitializedAsync(services, cancellationToken);
    }

    protected virtual Task OnInitializedAsync(IServiceProvider scope, CancellationToken ct) => Task.CompletedTask;
}
