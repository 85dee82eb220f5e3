using System.Globalization;
using System.Text.Json;
using ClubLogStandIn;
using HamCommandCenter.Modules;
using Microsoft.AspNetCore.Builder;

namespace Hcc.Module.Dxp.Tests;

/// <summary>
/// The module's Club Log jobs as the host joins them, against the Club Log stand-in on a free
/// loopback port. The tests of this class run one at a time, as CLUBLOG_URL is the process's.
/// </summary>
public sealed class ModuleTests : IAsyncLifetime
{
    readonly string _data = Directory.CreateTempSubdirectory().FullName;
    readonly string _root = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Starts at zero and gains one count per Redraw, so a wait returns at once when a redraw came
    /// since the last wait.
    /// </summary>
    readonly SemaphoreSlim _changed = new(0);
    readonly Station _station;
    WebApplication _site;
    DxpModule _module = new();

    public ModuleTests()
    {
        _station = new Station("K1ABC", _root, TextWriter.Null);
        _station.Redraw += () => _changed.Release();
    }

    public async Task InitializeAsync()
    {
        File.WriteAllLines(Path.Combine(_data, "expeditions.csv"),
            ["3Y0K, Bouvet Island, 38, JD15, 1, 1, 1, QRV 160m", "VP8X, South Sandwich Islands, 13, HD52, 0, 0, 0,"]);
        // Times are relative to now: VP8X's only QSO is three days old, and the 3Y0K QSOs fall
        // within the last hour, DL1AA's being the newest.
        File.WriteAllLines(Path.Combine(_data, "qsos.csv"),
        [
            Qso("VP8X", "K1ABC", -3 * 24 * 60, "14.025", "20m", "CW"),
            Qso("3Y0K", "K1ABC", -60, "14.025", "20m", "CW"),
            Qso("3Y0K", "W2XYZ", -50, "7.150", "40m", "SSB"),
            Qso("3Y0K", "DL1AA", 0, "7.155", "40m", "SSB"),
        ]);
        // Port 0 lets the system pick a free port; Urls holds the real address only after
        // StartAsync.
        _site = ClubLogSite.Build(_data, ["--urls", "http://127.0.0.1:0"]);
        await _site.StartAsync();
        Environment.SetEnvironmentVariable("CLUBLOG_URL", _site.Urls.First());
        await Open();
    }

    public async Task DisposeAsync()
    {
        await _module.DisposeAsync();
        await _site.DisposeAsync();
    }

    [Fact]
    public async Task Load_and_open_select_todays_expedition_with_its_charts_and_my_log_slots()
    {
        Assert.Equal("dxp", _module.Manifest.Id);
        // 3Y0K is listed first as its QSOs are the newest, it has three QSOs, and K1ABC, the
        // station's call, worked it only on 20 CW.
        var snap = await Until(s => At(s, "log") != "null");
        Assert.Equal(("3Y0K", "true", "3Y0K", "3", "VP8X"), (At(snap, "selected"), At(snap, "list.0.active"), At(snap, "charts.call"), At(snap, "charts.qsos"), At(snap, "list.1.call")));
        Assert.Equal(["20 CW"], Worked(snap));
        Assert.True(File.Exists(Path.Combine(_root, "cache", "dxp.json")));
    }

    [Fact]
    public async Task Find_shows_another_calls_slots_and_select_opens_another_expedition()
    {
        await Until(s => At(s, "log") != "null");
        // The call is sent in lower case and comes back upper case; the grid is 3Y0K's from
        // expeditions.csv.
        await Handle("find", """{"call":"w2xyz"}""");
        var found = await Until(s => At(s, "log") != "null" && At(s, "log.call") == "W2XYZ");
        Assert.Equal(["40 SSB"], Worked(found));
        Assert.Equal("JD15", At(found, "log.grid"));

        await Handle("select", """{"call":"VP8X"}""");
        var snap = await Until(s => At(s, "charts.call") == "VP8X" && At(s, "log") != "null");
        Assert.Equal(("VP8X", "1", "K1ABC"), (At(snap, "selected"), At(snap, "charts.qsos"), At(snap, "log.call")));
        Assert.Equal(["20 CW"], Worked(snap));
        // VP8X has no stream flag, so the stream view is null.
        Assert.Equal("null", At(snap, "stream"));
    }

    [Fact]
    public async Task Refresh_shows_a_new_QSO_in_the_list_and_the_reopened_charts()
    {
        await Until(s => At(s, "log") != "null");
        // The new QSO only reaches the module after the refresh, so this waits longer than the
        // default 20 s.
        File.AppendAllLines(Path.Combine(_data, "qsos.csv"), [Qso("3Y0K", "JA1QRP", 0, "21.025", "15m", "CW")]);
        await Handle("refresh");
        await Until(s => At(s, "charts.qsos") == "4" && At(s, "list.0.qsos") == "4", seconds: 45);
    }

    [Fact]
    public async Task Live_rows_merge_Club_Log_first_with_cluster_spots_and_the_stream_view_shows()
    {
        _station.Spots.Add(new SpotInfo { Callsign = "3Y0K", FrequencyKhz = 14025.0, Mode = "CW", Band = "20m", Source = "CLUSTER", Utc = DateTimeOffset.UtcNow.AddSeconds(-10) });
        var snap = await Until(s => At(s, "log") != "null" && At(s, "stream") != "null");
        // DL1AA's 7.155 MHz is the 3Y0K Club Log row at 7155 kHz and is not in K1ABC's log on 40
        // SSB, while the cluster spot at 14025 CW is.
        Assert.Equal([("CLUB LOG", "7155", "false"), ("CLUSTER", "14025", "true")],
            snap.GetProperty("rows").EnumerateArray().Select(r => (At(r, "source"), At(r, "khz"), At(r, "inLog"))));
        Assert.Equal("CLUB LOG", At(snap, "list.0.now.0.source"));
        Assert.StartsWith("3Y0K · LIVE · 3 QSOs · last ", At(snap, "stream.statusText"));
        Assert.EndsWith(" · QRV 160m", At(snap, "stream.statusText"));
        // SSB has two of the three QSOs, so it comes first, and its 40m spot shows 7.155, the
        // frequency of its newest QSO.
        Assert.Equal(("3", "SSB", "2", "7.155", "DL1AA"), (At(snap, "stream.kpi.count"), At(snap, "stream.kpi.modes.0.mode"),
            At(snap, "stream.kpi.modes.0.count"), At(snap, "stream.kpi.modes.0.spots.0.mhz"), At(snap, "stream.qsos.0.call")));
    }

    [Fact]
    public async Task Close_leaves_no_snapshot()
    {
        await Until(s => At(s, "log") != "null");
        Assert.True((await Handle("close")).Success);
        // Close and then DeactivateAsync both leave Snapshot null.
        Assert.Null(_module.Snapshot());
        await _module.DeactivateAsync(default);
        Assert.Null(_module.Snapshot());
    }

    [Fact]
    public async Task Offline_shows_the_cached_list_and_charts()
    {
        await Until(s => At(s, "log") != "null");
        // With the site stopped, a new module over the same data root has only the cache written
        // by the first one.
        await _site.StopAsync();
        await _module.DisposeAsync();
        _module = new DxpModule();
        await Open();
        // Waits until the module stops asking to be drawn, as a snapshot would start a list refresh.
        while (await _changed.WaitAsync(TimeSpan.FromSeconds(1))) { }
        var snap = JsonSerializer.SerializeToElement(_module.Snapshot());
        Assert.StartsWith("Club Log offline · cached ", At(snap, "error"));
        Assert.Equal((2, "3Y0K", "3"), (snap.GetProperty("list").GetArrayLength(), At(snap, "charts.call"), At(snap, "charts.qsos")));
    }

    async Task Open()
    {
        await _module.StartAsync(_station, default);
        await _module.ActivateAsync(ActivationReason.Opened, default);
    }

    Task<ModuleReply> Handle(string op, string json = "{}")
        => _module.HandleAsync(op, JsonDocument.Parse(json).RootElement, default);

    /// <summary>Takes snapshots as the module asks to be drawn again, until one is done or time is up.</summary>
    async Task<JsonElement> Until(Func<JsonElement, bool> done, int seconds = 20)
    {
        var stop = DateTime.UtcNow.AddSeconds(seconds);
        for (var snap = JsonSerializer.SerializeToElement(_module.Snapshot()); ; snap = JsonSerializer.SerializeToElement(_module.Snapshot()))
        {
            if (done(snap)) return snap;
            // Fails with the last snapshot in the message once the time is up.
            Assert.True(DateTime.UtcNow < stop, "timed out at " + snap);
            await _changed.WaitAsync(TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>The value at a dotted path such as "list.0.call": a string as it is, anything else as JSON.</summary>
    static string At(JsonElement e, string path)
    {
        foreach (var key in path.Split('.'))
            e = int.TryParse(key, out int i) ? e[i] : e.GetProperty(key);
        return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
    }

    static string[] Worked(JsonElement snap)
        => snap.GetProperty("log").GetProperty("slots").EnumerateArray()
            .Where(s => s.GetProperty("worked").GetBoolean()).Select(s => At(s, "band") + " " + At(s, "mode")).ToArray();

    static string Qso(string expedition, string call, int minutes, string mhz, string band, string mode)
        => string.Join(",", expedition, call, DateTimeOffset.UtcNow.AddMinutes(minutes).ToString("o", CultureInfo.InvariantCulture), mhz, band, mode);
}
