namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's cluster spots: a list that spots can be added to.
/// </summary>
public sealed class SpotList
{
    readonly List<SpotInfo> _spots = [];

    public void Add(SpotInfo spot) { lock (_spots) _spots.Add(spot); }

    public IReadOnlyList<SpotInfo> Current() { lock (_spots) return _spots.ToArray(); }
}
