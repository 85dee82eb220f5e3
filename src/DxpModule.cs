/*
 * Hosts the expedition view as a station module. StartAsync creates the expedition service and the
 * live QSO link, and ActivateAsync or any list operation opens the view and starts a background
 * load. HandleAsync sends "work" to radio tuning and every other op to list handling. Background
 * tasks are started without being awaited and report through station.Changed, with _open as the
 * shared gate checked after awaits. Snapshot builds the display object and also starts throttled
 * find and list refreshes: at most one find per 30 seconds and one list refresh per 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HamCommandCenter.Modules;

namespace Hcc.Module.Dxp;

public sealed class DxpModule : IHccModule, IAsyncDisposable
{
    /// <summary>
    /// Read once at construction from the embedded "module.json"; construction throws if the
    /// resource is absent.
    /// </summary>
    public ModuleManifest Manifest { get; } = LoadManifest();

    private IStation _st;
    private DxpeditionService _dxp;
    private ClubLogLiveLink _clubLive;
    /// <summary>
    /// Written by handlers and read by background continuations that resume with
    /// ConfigureAwait(false), so it is marked volatile.
    /// </summary>
    private volatile bool _open;
    /// <summary>
    /// Earliest time KickDxpFind may start another find; ArmDxpFind pushes it 30 seconds ahead each
    /// time a find or open is started.
    /// </summary>
    private DateTimeOffset _dxpFindNext;
    /// <summary>
    /// Earliest time KickDxpList may start another list refresh.
    /// </summary>
    private DateTimeOffset _dxpListNext;

    private static ModuleManifest LoadManifest()
    {
        using var s = typeof(DxpModule).Assembly.GetManifestResourceStream("module.json")
            ?? throw new InvalidOperationException("module.json is not embedded");
        using var r = new StreamReader(s);
        return ModuleManifest.Parse(r.ReadToEnd());
    }

    /// <summary>
    /// These accessors throw until StartAsync has run, which makes any handler called before start
    /// fail loudly.
    /// </summary>
    private IStation St => _st ?? throw new InvalidOperationException("DXP module not started");
    private DxpeditionService Dxp => _dxp ?? throw new InvalidOperationException("DXP module not started");
    private ClubLogLiveLink ClubLive => _clubLive ?? throw new InvalidOperationException("DXP module not started");
    public bool Open => _open;

    /// <summary>
    /// Creates two HttpClients with 20-second timeouts, one per service. It also hooks the live
    /// link's Updated event to station.Changed, so every live update notifies the station.
    /// </summary>
    public Task StartAsync(IStation station, CancellationToken ct)
    {
        _st = station;
        DxpText.Lookup = station.T;
        _dxp = new DxpeditionService(
            new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            Path.Combine(station.Info.DataRoot, "cache", "dxp.json"),
            station.Info.UserAgent);
        _clubLive = new ClubLogLiveLink(
            new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            station.Info.UserAgent);
        _clubLive.Updated += station.Changed;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Arms the find timer first so the next Snapshot does not issue a find at once, then starts a
    /// non-refreshing load without awaiting it.
    /// </summary>
    public Task ActivateAsync(ActivationReason reason, CancellationToken ct)
    {
        _open = true;
        ArmDxpFind();
        _ = LoadDxpAsync(refresh: false);
        St.Changed();
        return Task.CompletedTask;
    }

    public Task DeactivateAsync(CancellationToken ct)
    {
        _open = false;
        // Stop failures are swallowed, including the not-started exception from ClubLive, so
        // deactivation always completes.
        try { ClubLive.Stop(); } catch { }
        return Task.CompletedTask;
    }

    public async Task<ModuleReply> HandleAsync(string op, JsonElement msg, CancellationToken ct)
    {
        op = (op ?? "").Trim().ToLowerInvariant();
        if (op == "work") return await WorkAsync(msg).ConfigureAwait(false);
        return await HandleListAsync(op, msg).ConfigureAwait(false);
    }

    private async Task<ModuleReply> WorkAsync(JsonElement msg)
    {
        // Accepts "mhz" as a JSON number or a numeric string read with invariant culture. Any
        // other input gives 0, which is rejected below. For example, 14.0255 becomes 14,025,500
        // Hz.
        double mhz = msg.ValueKind == JsonValueKind.Object
            && msg.TryGetProperty("mhz", out var m)
            ? m.ValueKind == JsonValueKind.Number
                ? m.GetDouble()
                : double.TryParse(m.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0
            : 0;
        long hz = (long)Math.Round(mhz * 1_000_000.0);
        var radio = St.Radio;
        if (hz <= 0 || !radio.Bands.IsAmateur(hz))
            return ModuleReply.Fail("DXP: " + mhz.ToString("0.000", CultureInfo.InvariantCulture) + " MHz?");
        string mode = Str(msg, "mode").ToUpperInvariant();
        // The halt is awaited before any tune call is made.
        await radio.Cat.HaltIfRadiatingAsync().ConfigureAwait(false);
        // Data modes, matched by IsData, use the data tune path. CW, CWR and CW-R map to CW, AM
        // and FM pass through, and anything else, including an empty mode, tunes as SSB.
        string err = IsData(mode)
            ? await radio.Cat.TuneDataAsync(hz, 0).ConfigureAwait(false)
            : await radio.Cat.TuneAsync(hz,
                mode is "CW" or "CWR" or "CW-R" ? "CW"
                : mode is "AM" or "FM" ? mode : "SSB").ConfigureAwait(false);
        if (err.Length > 0) return ModuleReply.Fail(err);
        radio.Cat.ShowDial(hz, null);
        // Replies, for example, "QSY 14025.5 CW", with the upper-cased mode as received.
        return ModuleReply.Done("QSY " + (hz / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)
                                + " " + mode);
    }

    /// <summary>
    /// Prefix match ignoring case, so "PSK31" and "ft8" are data while "CW" is not; null is treated
    /// as empty.
    /// </summary>
    internal static bool IsData(string mode)
        => System.Text.RegularExpressions.Regex.IsMatch(mode ?? "",
            @"^(FT8|FT4|FT2|JS8|JT65|JT9|JT4|T10|WSPR|FST4|Q65|MSK|RTTY|PSK|OLIVIA|VARA|ARDOP|PACKET|PKT|DATA|DIGI|ISCAT)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Every op except "close" reopens the view and re-arms the find timer. Replies return Ok at
    /// once, and results arrive later via Changed.
    /// </summary>
    private Task<ModuleReply> HandleListAsync(string op, JsonElement msg)
    {
        if (op == "close")
        {
            _open = false;
            ClubLive.Stop();
            St.Changed();
            return Task.FromResult(ModuleReply.Ok);
        }
        _open = true;
        ArmDxpFind();
        if (op == "select")
        {
            string next = Str(msg, "call");
            ClubLive.Follow(next);
            _ = NotifyDxpOpen(next);
            St.Changed();
            return Task.FromResult(ModuleReply.Ok);
        }
        if (op == "find")
        {
            // An empty dx or call falls back to the selected expedition or the station's own call.
            string exp = FirstNonEmpty(Str(msg, "dx"), Dxp.Selected);
            string mine = FirstNonEmpty(Str(msg, "call"), St.Info.MyCall);
            _ = NotifyDxpFind(exp, mine);
            St.Changed();
            return Task.FromResult(ModuleReply.Ok);
        }
        // Unknown ops also land here and load the list; only "refresh" forces a refetch.
        _ = LoadDxpAsync(op == "refresh");
        St.Changed();
        return Task.FromResult(ModuleReply.Ok);
    }

    /// <summary>
    /// The list is fetched only when forced or empty. If the view closed during the fetch, it only
    /// notifies. A forced refresh reopens the current selection. A selection with charts already
    /// loaded only re-follows the live stream. Otherwise it opens the entry whose Last equals
    /// today's UTC date in yyyy-MM-dd form, or failing that the first entry.
    /// </summary>
    private async Task LoadDxpAsync(bool refresh)
    {
        if (refresh || Dxp.List.Count == 0)
            await Dxp.RefreshListAsync().ConfigureAwait(false);
        if (!_open) { St.Changed(); return; }
        string selected = Dxp.Selected;
        if (refresh && selected.Length >= 3)
        {
            ArmDxpFind();
            await Dxp.OpenAsync(selected, St.Info.MyCall).ConfigureAwait(false);
            St.Changed();
            return;
        }
        if (selected.Length >= 3 && Dxp.Charts != null)
        {
            ClubLive.Follow(selected);
            St.Changed();
            return;
        }
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var run = Dxp.List.FirstOrDefault(c => c.Last == today) ?? Dxp.List.FirstOrDefault();
        if (run != null)
        {
            ArmDxpFind();
            ClubLive.Follow(run.Call);
            await Dxp.OpenAsync(run.Call, St.Info.MyCall).ConfigureAwait(false);
        }
        St.Changed();
    }

    private async Task NotifyDxpOpen(string call)
    {
        ArmDxpFind();
        // Follows before the awaited open, so the live link switches without waiting for the open
        // to finish.
        ClubLive.Follow(call);
        await Dxp.OpenAsync(call, St.Info.MyCall).ConfigureAwait(false);
        St.Changed();
    }

    private void ArmDxpFind() => _dxpFindNext = DateTimeOffset.UtcNow.AddSeconds(30);

    private void KickDxpList()
    {
        // The timer moves forward before the refresh starts, so calls within the next 20 seconds
        // return early.
        if (!_open || DateTimeOffset.UtcNow < _dxpListNext) return;
        _dxpListNext = DateTimeOffset.UtcNow.AddSeconds(20);
        _ = RefreshDxpList();
    }

    private async Task RefreshDxpList()
    {
        await Dxp.RefreshListAsync().ConfigureAwait(false);
        if (_open)
            ClubLive.Follow(Dxp.Selected);
        St.Changed();
    }

    private IReadOnlyList<DxpNow> DxpRows(string call, DxpeditionLog log, DateTimeOffset utc)
    {
        var rows = DxpLive.Collect(St.Spots.Current(), call, log, utc);
        var snap = ClubLive.Current;
        // Live rows are merged only when the live snapshot belongs to this same call, ignoring
        // case; otherwise only spot rows are shown.
        if (!snap.Live || !snap.Call.Equals(call, StringComparison.OrdinalIgnoreCase))
            return rows;
        return DxpLive.Merge(DxpLive.FromClub(snap, log, utc), rows);
    }

    /// <summary>
    /// Also requires both calls to be at least 3 characters, matching the minimum that DxpLive
    /// uses.
    /// </summary>
    private void KickDxpFind()
    {
        if (!_open || DateTimeOffset.UtcNow < _dxpFindNext) return;
        string call = Dxp.Selected;
        string mine = St.Info.MyCall;
        if (call.Length < 3 || mine.Length < 3) return;
        ArmDxpFind();
        _ = NotifyDxpFind(call, mine);
    }

    private async Task NotifyDxpFind(string expedition, string mine)
    {
        // Re-armed here as well so the 30-second window counts from when the find actually starts.
        ArmDxpFind();
        await Dxp.FindAsync(expedition, mine).ConfigureAwait(false);
        St.Changed();
    }

    /// <summary>
    /// Returns null when the stream is off. Otherwise it shows the 30 newest QSOs by epoch along
    /// with the banner and KPI summary.
    /// </summary>
    private static object MapStream(ClubLogLiveSnap stream, bool on)
    {
        if (!on) return null;
        return new
        {
            on = true,
            statusText = ClubLogLive.Banner(stream),
            kpi = MapKpi(ClubLogLive.Summarize(stream.Qsos)),
            qsos = stream.Qsos.OrderByDescending(q => q.Epoch).Take(30).Select(q => new
            {
                call = q.Call,
                mhz = q.Mhz,
                mode = q.Mode,
                band = q.Band,
                epoch = q.Epoch,
                when = q.When,
            }).ToArray(),
        };
    }

    private static object MapKpi(ClubLogKpi kpi)
    {
        return new
        {
            count = kpi.Count,
            modes = kpi.Modes.Select(m => new
            {
                mode = m.Mode,
                count = m.Count,
                spots = m.Spots.Select(s => new { band = s.Band, mhz = s.Mhz, count = s.Count }).ToArray(),
            }).ToArray(),
        };
    }

    private static object MapNow(DxpNow row)
    {
        return new
        {
            khz = row.Khz,
            band = row.Band,
            mode = row.Mode,
            source = row.Source,
            call = row.Call,
            ageSec = row.AgeSec,
            inLog = row.InLog,
        };
    }

    public object Snapshot()
    {
        // Returns null before start and while closed. Calling it may start a find or list refresh
        // as a side effect.
        if (_st == null || _dxp == null || !_open) return null;
        KickDxpFind();
        KickDxpList();
        // One timestamp is used for every age and the "today" test, so all rows in a snapshot
        // agree.
        var utc = DateTimeOffset.UtcNow;
        string today = utc.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var charts = Dxp.Charts;
        var log = Dxp.Log;
        string selectedCall = Dxp.Selected;
        var spots = St.Spots.Current();
        IReadOnlyList<DxpNow> now = DxpRows(selectedCall, log, utc);
        var clubNow = ClubLive.Current;
        bool stream = clubNow.Live
                      && clubNow.Call.Equals(selectedCall, StringComparison.OrdinalIgnoreCase);
        // An unset Updated time is shown as an empty string.
        string updated = Dxp.Updated == default ? "" : Dxp.Updated.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        return new
        {
            on = true,
            error = Dxp.Error,
            updated,
            selected = selectedCall,
            now = now.Count == 0 ? null : MapNow(now[0]),
            rows = now.Select(MapNow).ToArray(),
            stream = MapStream(clubNow, stream),
            mine = St.Info.MyCall,
            list = Dxp.List.Select(c =>
            {
                // The selected call reuses its merged rows. Other entries use spot rows only with
                // no log, so their InLog stays null.
                var rows = c.Call.Equals(selectedCall, StringComparison.OrdinalIgnoreCase)
                    ? now
                    : DxpLive.Collect(spots, c.Call, log: null, utc);
                return new
                {
                    call = c.Call,
                    entity = c.Entity,
                    days = c.Days,
                    first = c.First,
                    last = c.Last,
                    qsos = c.Qsos,
                    uniques = c.Uniques,
                    dupes = c.Dupes,
                    oqrs = c.Oqrs,
                    stream = c.Stream,
                    star = c.Star,
                    active = string.Equals(c.Last, today, StringComparison.Ordinal),
                    now = rows.Select(MapNow).ToArray(),
                };
            }).ToArray(),
            charts = charts == null ? null : new
            {
                call = charts.Call,
                firstQso = charts.FirstQso,
                lastQso = charts.LastQso,
                days = charts.Days,
                qsos = charts.Qsos,
                uniques = charts.Uniques,
                dupes = charts.Dupes,
                modes = charts.Modes,
                bands = charts.Bands.Select(b => new
                {
                    band = b.Band,
                    total = b.Total,
                    pct = b.Pct,
                    modes = charts.Modes.Select(mode => new
                    {
                        mode,
                        count = b.Modes.TryGetValue(mode, out int v) ? v : 0,
                    }).ToArray(),
                }).ToArray(),
                active = charts.DaysActive.Select(d => new
                {
                    date = d.Date,
                    qsos = d.Qsos,
                    uniques = d.Uniques,
                }).ToArray(),
            },
            log = log == null ? null : new
            {
                call = log.Call,
                headline = log.Headline,
                entity = log.Entity,
                zone = log.Zone,
                grid = log.Grid,
                inLog = log.InLog,
                modes = log.Modes,
                bands = log.Bands,
                slots = log.Slots.Select(s => new
                {
                    band = s.Band,
                    mode = s.Mode,
                    worked = s.Worked,
                }).ToArray(),
            },
        };
    }

    /// <summary>
    /// Safe to call before start because of the null checks. Disposal exceptions are swallowed, and
    /// _open is cleared first.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _open = false;
        try { _clubLive?.Dispose(); } catch { }
        try { _dxp?.Dispose(); } catch { }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Only string-valued properties count, and they are trimmed; numbers, missing properties and
    /// non-object messages give "".
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? (p.GetString() ?? "").Trim()
            : "";

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or "" when none is.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
}
