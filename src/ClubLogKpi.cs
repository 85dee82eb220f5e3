namespace Hcc.Module.Dxp;

/// <summary>
/// A live stream's figures: the QSO count and the modes, most QSOs first.
/// </summary>
public sealed class ClubLogKpi
{
    public int Count { get; init; }
    public ClubLogKpiMode[] Modes { get; init; } = [];
}
