namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's band plan: the amateur band edges from 160 m to 70 cm.
/// </summary>
public sealed class BandPlan
{
    static readonly (string Band, long Low, long High)[] Edges =
    [
        ("160m", 1_800_000, 2_000_000), ("80m", 3_500_000, 4_000_000), ("60m", 5_351_500, 5_366_500),
        ("40m", 7_000_000, 7_300_000), ("30m", 10_100_000, 10_150_000), ("20m", 14_000_000, 14_350_000),
        ("17m", 18_068_000, 18_168_000), ("15m", 21_000_000, 21_450_000), ("12m", 24_890_000, 24_990_000),
        ("10m", 28_000_000, 29_700_000), ("6m", 50_000_000, 54_000_000), ("2m", 144_000_000, 148_000_000),
        ("70cm", 420_000_000, 450_000_000),
    ];

    public bool IsAmateur(long hz) => Band(hz).Length > 0;

    /// <summary>The band's name, such as "20m", or "" outside the amateur bands.</summary>
    public string Band(long hz) => Edges.FirstOrDefault(e => hz >= e.Low && hz <= e.High).Band ?? "";
}
