namespace Hcc.Module.Dxp;

/// <summary>
/// One mode of a live stream's figures, with one spot per band.
/// </summary>
public sealed class ClubLogKpiMode
{
    public string Mode { get; init; } = "";
    public int Count { get; init; }
    public ClubLogKpiSpot[] Spots { get; init; } = [];
}
