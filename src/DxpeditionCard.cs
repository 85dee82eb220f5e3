/*
 * Holds one expedition's row as plain init-only values: counts are integers, the dates and Dupes
 * stay text, and three flags mark OQRS, a live stream and a star.
 */
namespace Hcc.Module.Dxp;

/// <summary>
/// One row of Club Log's expedition list.
/// </summary>
public sealed class DxpeditionCard
{
    public string Call { get; init; } = "";
    public string Entity { get; init; } = "";
    public int Days { get; init; }
    public string First { get; init; } = "";
    public string Last { get; init; } = "";
    public int Qsos { get; init; }
    public int Uniques { get; init; }
    public string Dupes { get; init; } = "";
    public bool Oqrs { get; init; }
    public bool Stream { get; init; }
    public bool Star { get; init; }
}
