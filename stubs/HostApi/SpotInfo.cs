namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's cluster spot.
/// </summary>
public sealed class SpotInfo
{
    public string Callsign { get; init; } = "";
    public double FrequencyKhz { get; init; }
    public string Mode { get; init; } = "";
    public string Band { get; init; } = "";
    public string Source { get; init; } = "";
    public string Comment { get; init; } = "";
    public DateTimeOffset Utc { get; init; }
}
