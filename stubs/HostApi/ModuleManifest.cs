using System.Text.Json;

namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's module manifest: the id, name and version a module declares.
/// </summary>
public sealed class ModuleManifest
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";

    public static ModuleManifest Parse(string json)
        => JsonSerializer.Deserialize<ModuleManifest>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
           ?? throw new FormatException("empty module manifest");
}
