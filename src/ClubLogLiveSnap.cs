namespace Hcc.Module.Dxp;

/// <summary>
/// The last poll of an expedition's Club Log live stream; Qsos are newest first.
/// </summary>
public sealed class ClubLogLiveSnap
{
    public string Call { get; init; } = "";
    public bool Live { get; init; }
    public string Banner { get; init; } = "";
    public ClubLogQso[] Qsos { get; init; } = [];
}
