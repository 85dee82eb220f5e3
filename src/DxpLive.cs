/*
 * Builds rows of recent on-air activity for one followed call from two feeds and formats them as
 * text. Collect reads generic spots and FromClub reads live QSO snapshots; both drop entries older
 * than FreshSeconds or more than 30 seconds ahead of the given time, keep the newest entry per
 * mode and whole-kHz key, sort newest first and cap at MaxRows. Merge puts the live rows first and
 * adds only spot rows on a new mode and frequency key. Each row carries InLog: true or false from
 * the log's worked slots, or null when there is no log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HamCommandCenter.Modules;

namespace Hcc.Module.Dxp;

/// <summary>Spots with this module's call, newest-first.</summary>
public static class DxpLive
{
    /// <summary>
    /// 1200 seconds; anything older is treated as stale by both Collect and FromClub.
    /// </summary>
    public const int FreshSeconds = 20 * 60;
    public const int MaxRows = 12;

    /// <summary>
    /// Returns false for any expedition shorter than 3 characters after trimming. For expedition
    /// "ABC", the callsign "ABC" or "ABC/P" matches but "ABCD" does not. A form such as "W/ABC"
    /// matches only through the comment check.
    /// </summary>
    public static bool Matches(string expedition, string callsign, string comment)
    {
        expedition = (expedition ?? "").Trim().ToUpperInvariant();
        if (expedition.Length < 3) return false;
        string call = (callsign ?? "").Trim().ToUpperInvariant();
        if (call == expedition || call.StartsWith(expedition + "/", StringComparison.Ordinal)) return true;
        return CommentHas(comment, expedition);
    }

    /// <summary>
    /// Spots with a non-positive frequency, stale or too-far-future times, or no match are skipped.
    /// AgeSec is clamped to 0 for spots up to 30 seconds ahead of utc.
    /// </summary>
    public static IReadOnlyList<DxpNow> Collect(IEnumerable<SpotInfo> spots, string expedition, DxpeditionLog log, DateTimeOffset utc)
    {
        if (spots == null || (expedition ?? "").Trim().Length < 3) return Array.Empty<DxpNow>();
        var newest = new Dictionary<string, SpotInfo>(StringComparer.Ordinal);
        foreach (var spot in spots)
        {
            if (spot == null || spot.FrequencyKhz <= 0) continue;
            double age = (utc - spot.Utc).TotalSeconds;
            if (age < -30 || age > FreshSeconds) continue;
            if (!Matches(expedition, spot.Callsign, spot.Comment)) continue;
            string key = Bucket(spot);
            // Using >= means that, of two spots on the same key with equal times, the one
            // enumerated later wins.
            if (!newest.TryGetValue(key, out var had) || spot.Utc >= had.Utc) newest[key] = spot;
        }
        return newest.Values.OrderByDescending(s => s.Utc).Take(MaxRows).Select(s => new DxpNow
        {
            Khz = s.FrequencyKhz,
            Mode = s.Mode ?? "",
            Band = BandKey(s.Band),
            Source = s.Source ?? "",
            Call = s.Callsign ?? "",
            AgeSec = Math.Max(0, (int)(utc - s.Utc).TotalSeconds),
            InLog = SlotWorked(log, s.Band, s.Mode ?? ""),
        }).ToArray();
    }

    /// <summary>
    /// Shows at most the first four rows, for example "14025.0 CW   7003.5 ?", with "?" for a blank
    /// mode.
    /// </summary>
    public static string Summary(IReadOnlyList<DxpNow> rows)
    {
        if (rows == null || rows.Count == 0) return "";
        return string.Join("   ", rows.Take(4).Select(r => $"{r.Khz.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} {(string.IsNullOrWhiteSpace(r.Mode) ? "?" : r.Mode)}"));
    }

    /// <summary>Newest-first rows from live Club Log QSOs for the followed call (empty when stale/not live).</summary>
    public static IReadOnlyList<DxpNow> FromClub(ClubLogLiveSnap snap, DxpeditionLog log, DateTimeOffset utc)
    {
        // An empty result means either no live stream or no QSOs; callers cannot tell these apart
        // from the return value.
        if (snap == null || !snap.Live || snap.Qsos.Length == 0) return Array.Empty<DxpNow>();
        var byFreq = new Dictionary<string, DxpNow>(StringComparer.Ordinal);
        foreach (var q in snap.Qsos)
        {
            double khz = ClubLogLive.ToKhz(q.Mhz);
            // Entries whose frequency converts to zero or below, or that lack a positive epoch,
            // cannot be aged or keyed, so they are dropped.
            if (khz <= 0 || q.Epoch <= 0) continue;
            var t = DateTimeOffset.FromUnixTimeSeconds(q.Epoch);
            double age = (utc - t).TotalSeconds;
            if (age < -30 || age > FreshSeconds) continue;
            var row = new DxpNow
            {
                Khz = khz, Mode = q.Mode ?? "", Band = BandKey(q.Band),
                Source = "CLUB LOG", Call = q.Call ?? "",
                AgeSec = Math.Max(0, (int)age),
                InLog = SlotWorked(log, q.Band, q.Mode ?? ""),
            };
            string key = FreqKey(row.Mode, row.Khz);
            // Keeps the youngest row per key, so sorting by ascending AgeSec below yields newest
            // first.
            if (!byFreq.TryGetValue(key, out var had) || row.AgeSec < had.AgeSec) byFreq[key] = row;
        }
        return byFreq.Values.OrderBy(r => r.AgeSec).Take(MaxRows).ToArray();
    }

    /// <summary>Club Log rows first (authoritative), then aggregator rows on different freq/mode; cap MaxRows.</summary>
    public static IReadOnlyList<DxpNow> Merge(IReadOnlyList<DxpNow> primary, IReadOnlyList<DxpNow> extra)
    {
        // Primary rows are kept unchanged and unfiltered. The seen set is seeded with their keys,
        // so extra rows that repeat a primary key, or each other, are dropped. The cap is applied
        // last, so a primary list of 12 leaves no room for extras.
        var outRows = new List<DxpNow>(primary ?? Array.Empty<DxpNow>());
        var seen = new HashSet<string>((primary ?? Array.Empty<DxpNow>()).Select(r => FreqKey(r.Mode, r.Khz)), StringComparer.Ordinal);
        foreach (var r in extra ?? Array.Empty<DxpNow>())
        {
            if (r == null || r.Khz <= 0) continue;
            if (!seen.Add(FreqKey(r.Mode, r.Khz))) continue;
            outRows.Add(r);
        }
        return outRows.Take(MaxRows).ToArray();
    }

    public static string Lines(IReadOnlyList<DxpNow> rows)
    {
        if (rows == null || rows.Count == 0) return "";
        return string.Join("\n", rows.Select(r =>
        {
            // A null InLog means no log was available, shown as "CHECKING LOG".
            string log = r.InLog == true ? "IN LOG" : r.InLog == false ? "NOT IN LOG" : "CHECKING LOG";
            string mode = string.IsNullOrWhiteSpace(r.Mode) ? "?" : r.Mode;
            string band = string.IsNullOrWhiteSpace(r.Band) ? "" : " " + r.Band + "m";
            // Produces, for example, "14025.000 kHz  CW 20m  ·  45s  ·  CLUB LOG  ·  IN LOG".
            return $"{r.Khz.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} kHz  {mode}{band}  ·  {r.AgeSec}s  ·  {r.Source}  ·  {log}";
        }));
    }

    /// <summary>
    /// Rounds to a whole kHz with halves rounded away from zero, so 14025.5 and 14025.9 both give
    /// "CW|14026.0". The mode is upper-cased but not trimmed.
    /// </summary>
    private static string FreqKey(string mode, double khz)
    {
        double rounded = Math.Round(khz, MidpointRounding.AwayFromZero);
        return (mode ?? "").ToUpperInvariant() + "|" + rounded.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Bucket(SpotInfo spot) => FreqKey(spot.Mode, spot.FrequencyKhz);

    /// <summary>
    /// Matches bands after BandKey on both sides, so "20m" equals "20". Any worked slot with a
    /// compatible mode gives true.
    /// </summary>
    private static bool? SlotWorked(DxpeditionLog log, string band, string mode)
    {
        if (log == null || log.Slots == null || log.Slots.Length == 0) return null;
        string wantBand = BandKey(band);
        foreach (var s in log.Slots)
        {
            if (!s.Worked) continue;
            if (!string.Equals(BandKey(s.Band), wantBand, StringComparison.OrdinalIgnoreCase)) continue;
            if (SameMode(s.Mode, mode)) return true;
        }
        return false;
    }

    private static bool SameMode(string slot, string spot)
    {
        slot = (slot ?? "").Trim().ToUpperInvariant();
        spot = (spot ?? "").Trim().ToUpperInvariant();
        if (slot.Length == 0 || spot.Length == 0) return false;
        if (slot == spot) return true;
        // Treats SSB, USB, LSB and PHONE as one phone mode. Otherwise modes must be equal after
        // trimming and upper-casing.
        return Phone(slot) && Phone(spot);
    }

    private static bool Phone(string mode) => mode is "SSB" or "USB" or "LSB" or "PHONE";

    private static string BandKey(string band)
    {
        band = (band ?? "").Trim().ToUpperInvariant();
        // Strips a single trailing M after upper-casing: "20m" becomes "20" and "40" stays "40".
        return band.EndsWith('M') ? band[..^1] : band;
    }

    /// <summary>
    /// Expects an upper-cased expedition, as passed from Matches. A hit counts only when the
    /// characters on both sides are not letters or digits, so "ABC" is found in "QSX ABC UP" but
    /// not in "ABCD".
    /// </summary>
    private static bool CommentHas(string comment, string expedition)
    {
        string upper = (comment ?? "").ToUpperInvariant();
        int at = 0;
        while ((at = upper.IndexOf(expedition, at, StringComparison.Ordinal)) >= 0)
        {
            bool left = at == 0 || !char.IsLetterOrDigit(upper[at - 1]);
            int end = at + expedition.Length;
            bool right = end >= upper.Length || !char.IsLetterOrDigit(upper[end]);
            if (left && right) return true;
            // Advancing by one rather than by the match length keeps overlapping occurrences in
            // the search after a rejected hit.
            at++;
        }
        return false;
    }
}
