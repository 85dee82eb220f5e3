namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's station facts: the operator's call and where modules keep data.
/// </summary>
public sealed class StationInfo
{
    public string MyCall { get; init; } = "";
    public string DataRoot { get; init; } = "";
    public string UserAgent { get; init; } = "HamConsole/1.0";
}
