namespace Hcc.Module.Dxp;

/// <summary>
/// An expedition's Club Log charts: totals, the band/mode breakdown and the daily QSOs.
/// </summary>
public sealed class DxpeditionCharts
{
    public string Call { get; init; } = "";
    public string FirstQso { get; init; } = "";
    public string LastQso { get; init; } = "";
    public string Days { get; init; } = "";
    public int Qsos { get; init; }
    public int Uniques { get; init; }
    public string Dupes { get; init; } = "";
    public string[] Modes { get; init; } = [];
    public DxpeditionBand[] Bands { get; init; } = [];
    public DxpeditionDay[] DaysActive { get; init; } = [];
}
