namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's station as a module sees it; Changed asks the host to draw the
/// module's panel again.
/// </summary>
public interface IStation
{
    StationInfo Info { get; }
    /// <summary>The host's text lookup; null, or a null answer, when it has no text for a word.</summary>
    Func<string, string> T { get; }
    Radio Radio { get; }
    SpotList Spots { get; }
    void Changed();
}
