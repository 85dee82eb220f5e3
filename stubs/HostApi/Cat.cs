namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's CAT link. A radio is a device, so this one tunes nothing: it
/// writes each command it gets and keeps the last tune. Each call returns "" for success.
/// </summary>
public sealed class Cat
{
    readonly TextWriter _out;

    public Cat(TextWriter output) => _out = output;

    public long Hz { get; private set; }
    public string Mode { get; private set; } = "";

    public Task<string> HaltIfRadiatingAsync() => Say("halt");

    public Task<string> TuneAsync(long hz, string mode)
    {
        Hz = hz; Mode = mode;
        return Say($"tune {hz} {mode}");
    }

    public Task<string> TuneDataAsync(long hz, int offset)
    {
        Hz = hz; Mode = "DATA";
        return Say($"data {hz} {offset}");
    }

    public void ShowDial(long hz, string label) => Say($"dial {hz} {label}".TrimEnd());

    Task<string> Say(string line)
    {
        lock (_out) _out.WriteLine("CAT " + line);
        return Task.FromResult("");
    }
}
