namespace Hcc.Module.Dxp;

/// <summary>
/// One band of a mode in a live stream: the frequency of its newest QSO and how many QSOs it has.
/// </summary>
public sealed class ClubLogKpiSpot
{
    public string Band { get; init; } = "";
    public string Mhz { get; init; } = "";
    public int Count { get; init; }
}
