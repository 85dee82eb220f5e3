namespace Hcc.Module.Dxp;

/// <summary>
/// One QSO of a Club Log live stream; Mhz is the text the stream gives, "" where it hides frequencies.
/// </summary>
public sealed class ClubLogQso
{
    public string Call { get; init; } = "";
    public string Mhz { get; init; } = "";
    public string Mode { get; init; } = "";
    public string Band { get; init; } = "";
    public long Epoch { get; init; }
    public string When { get; init; } = "";
}
