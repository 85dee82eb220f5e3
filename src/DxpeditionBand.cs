namespace Hcc.Module.Dxp;

/// <summary>
/// One band of the band/mode breakdown: QSOs per mode, the total and its share as shown.
/// </summary>
public sealed class DxpeditionBand
{
    public string Band { get; init; } = "";
    public Dictionary<string, int> Modes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public int Total { get; init; }
    public string Pct { get; init; } = "";
}
