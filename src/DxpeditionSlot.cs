namespace Hcc.Module.Dxp;

/// <summary>
/// One band and mode of an expedition's log, and whether the looked-up call was worked there.
/// </summary>
public sealed class DxpeditionSlot
{
    public string Band { get; init; } = "";
    public string Mode { get; init; } = "";
    public bool Worked { get; init; }
}
