/*
 * Immutable values for one call: frequency in kHz, mode, band, source, age in seconds, and a
 * nullable InLog flag.
 */
namespace Hcc.Module.Dxp;

public sealed class DxpNow
{
    public string Call { get; init; } = "";
    public double Khz { get; init; }
    public string Mode { get; init; } = "";
    public string Band { get; init; } = "";
    public string Source { get; init; } = "";
    public int AgeSec { get; init; }
    public bool? InLog { get; init; }
}
