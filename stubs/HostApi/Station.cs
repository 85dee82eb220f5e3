namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's station: a band plan, a CAT link that writes what it is told,
/// and cluster spots. Redraw is raised each time a module asks to be drawn again.
/// </summary>
public sealed class Station : IStation
{
    public Station(string myCall, string dataRoot, TextWriter cat)
    {
        Info = new StationInfo { MyCall = myCall, DataRoot = dataRoot };
        Radio = new Radio(new Cat(cat));
    }

    public StationInfo Info { get; }
    public Func<string, string> T { get; init; }
    public Radio Radio { get; }
    public SpotList Spots { get; } = new();
    public event Action Redraw;

    public void Changed() => Redraw?.Invoke();
}
