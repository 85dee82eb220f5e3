namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's radio: its band plan and its CAT link.
/// </summary>
public sealed class Radio
{
    public Radio(Cat cat) => Cat = cat;

    public BandPlan Bands { get; } = new();
    public Cat Cat { get; }
}
