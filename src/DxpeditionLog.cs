namespace Hcc.Module.Dxp;

/// <summary>
/// One call looked up in an expedition's log: where it is, and the band/mode slots it was worked in.
/// </summary>
public sealed class DxpeditionLog
{
    public string Call { get; init; } = "";
    public string Headline { get; init; } = "";
    public string Entity { get; init; } = "";
    public string Zone { get; init; } = "";
    public string Grid { get; init; } = "";
    public bool InLog { get; init; }
    public string[] Modes { get; init; } = [];
    public string[] Bands { get; init; } = [];
    public DxpeditionSlot[] Slots { get; init; } = [];
}
