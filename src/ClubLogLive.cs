using System.Globalization;

namespace Hcc.Module.Dxp;

/// <summary>
/// Reads a Club Log live stream: its frequencies, the status line over it and its per-mode figures.
/// </summary>
public static class ClubLogLive
{
    /// <summary>
    /// "14.0255" gives 14025.5; blank, negative or unparsable text gives 0.
    /// </summary>
    public static double ToKhz(string mhz)
        => double.TryParse((mhz ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0
            ? Math.Round(v * 1000.0, 3)
            : 0;

    /// <summary>
    /// The call, LIVE, the QSO count and the time of the newest QSO, then the stream's own banner
    /// when it has one.
    /// </summary>
    public static string Banner(ClubLogLiveSnap snap)
    {
        string line = snap.Call + " · " + DxpText.T("LIVE") + " · " + snap.Qsos.Length + " " + DxpText.T("QSOs");
        var newest = snap.Qsos.MaxBy(q => q.Epoch);
        if (newest != null) line += " · " + DxpText.T("last") + " " + newest.When;
        return snap.Banner.Length > 0 ? line + " · " + snap.Banner : line;
    }

    /// <summary>
    /// Modes come most QSOs first; each band of a mode shows the frequency of its newest QSO.
    /// </summary>
    public static ClubLogKpi Summarize(IReadOnlyList<ClubLogQso> qsos)
        => new()
        {
            Count = qsos.Count,
            Modes = qsos.GroupBy(q => q.Mode, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(m => m.Count())
                .Select(m => new ClubLogKpiMode
                {
                    Mode = m.Key,
                    Count = m.Count(),
                    Spots = m.GroupBy(q => q.Band, StringComparer.OrdinalIgnoreCase)
                        .Select(b => new ClubLogKpiSpot { Band = b.Key, Mhz = b.MaxBy(q => q.Epoch).Mhz, Count = b.Count() })
                        .ToArray(),
                }).ToArray(),
        };
}
