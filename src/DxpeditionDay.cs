namespace Hcc.Module.Dxp;

/// <summary>
/// One day of an expedition's daily QSOs.
/// </summary>
public sealed class DxpeditionDay
{
    public string Date { get; init; } = "";
    public int Qsos { get; init; }
    public int Uniques { get; init; }
}
