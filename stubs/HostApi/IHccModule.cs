using System.Text.Json;

namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's module contract: what the host calls on a plug-in module.
/// </summary>
public interface IHccModule
{
    ModuleManifest Manifest { get; }
    Task StartAsync(IStation station, CancellationToken ct);
    Task ActivateAsync(ActivationReason reason, CancellationToken ct);
    Task DeactivateAsync(CancellationToken ct);
    Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct);
    object Snapshot();
}
