/*
 * Checks the DxpLive helpers at a fixed clock: matching a call, keeping fresh cluster spots,
 * joining them with Club Log live rows and turning rows into text. Spot builds a 20m cluster spot
 * a given number of seconds older than Now, and Worked20Cw is a log in which the call was worked
 * on 20 CW but not on 20 SSB.
 */
using HamCommandCenter.Modules;

namespace Hcc.Module.Dxp.Tests;

public class DxpLiveTests
{
    /// <summary>
    /// A fixed instant makes each spot's AgeSec exact rather than dependent on when the test runs.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    static SpotInfo Spot(string call, double khz, string mode, int ageSec, string comment = "")
        => new() { Callsign = call, FrequencyKhz = khz, Mode = mode, Band = "20m", Source = "CLUSTER", Comment = comment, Utc = Now.AddSeconds(-ageSec) };

    static readonly DxpeditionLog Worked20Cw = new()
    {
        Slots = [new DxpeditionSlot { Band = "20", Mode = "CW", Worked = true }, new DxpeditionSlot { Band = "20", Mode = "SSB" }],
    };

    [Fact]
    public void Matches_takes_the_call_a_portable_suffix_and_a_whole_comment_word()
    {
        Assert.True(DxpLive.Matches("3y0k", "3Y0K/P", ""));
        Assert.False(DxpLive.Matches("3Y0K", "3Y0KA", ""));
        Assert.True(DxpLive.Matches("3Y0K", "K1ABC", "via 3Y0K, up 2"));
        Assert.False(DxpLive.Matches("3Y0K", "K1ABC", "X3Y0K"));
        // A two-character call matches nothing, not even an identical callsign or comment.
        Assert.False(DxpLive.Matches("3Y", "3Y", "3Y"));
    }

    [Fact]
    public void Collect_keeps_fresh_spots_one_per_mode_and_khz_newest_first_and_capped()
    {
        var spots = new List<SpotInfo>
        {
            Spot("3Y0K", 14025.0, "CW", 300),
            Spot("3Y0K", 14024.8, "CW", 60),
            Spot("3Y0K", 14025.0, "SSB", 120),
            Spot("3Y0K", 14030.0, "CW", DxpLive.FreshSeconds + 1),
            Spot("3Y0K", 14031.0, "CW", -31),
            Spot("K1ABC", 14040.0, "CW", 10),
        };
        // K1ABC is another call, the 14030 spot is one second past FreshSeconds and the 14031 spot
        // is 31 s in the future, so all three drop out; the CW spots at 14025.0 and 14024.8 count
        // as one, and the newer one at 60 s is kept.
        var rows = DxpLive.Collect(spots, "3Y0K", Worked20Cw, Now);
        Assert.Equal([(14024.8, "CW", 60, (bool?)true), (14025.0, "SSB", 120, false)],
            rows.Select(r => (r.Khz, r.Mode, r.AgeSec, r.InLog)));
        // The spot's band "20m" comes back as "20", the form the log slots use.
        Assert.Equal("20", rows[0].Band);

        // Twenty CW spots 2 kHz apart, aged 0 to 19 s: the result keeps MaxRows of them, the
        // newest (14000 at 0 s) first, and with no log InLog stays null.
        var many = Enumerable.Range(0, 20).Select(i => Spot("3Y0K", 14000 + i * 2, "CW", i)).ToList();
        var capped = DxpLive.Collect(many, "3Y0K", null, Now);
        Assert.Equal(DxpLive.MaxRows, capped.Count);
        Assert.Equal(14000, capped[0].Khz);
        Assert.Null(capped[0].InLog);
    }

    [Fact]
    public void Club_Log_rows_come_only_from_a_live_stream_and_win_a_shared_mode_and_khz()
    {
        var qsos = new[]
        {
            new ClubLogQso { Call = "K1ABC", Mhz = "14.0252", Mode = "CW", Band = "20", Epoch = Now.AddSeconds(-30).ToUnixTimeSeconds() },
            new ClubLogQso { Call = "K2ABC", Mhz = "", Mode = "CW", Band = "20", Epoch = Now.ToUnixTimeSeconds() },
        };
        // A stream that is not live yields no rows, even when it has QSOs.
        Assert.Empty(DxpLive.FromClub(new ClubLogLiveSnap { Call = "3Y0K", Qsos = qsos }, null, Now));

        var club = DxpLive.FromClub(new ClubLogLiveSnap { Call = "3Y0K", Live = true, Qsos = qsos }, Worked20Cw, Now);
        // 14.0252 MHz becomes 14025.2 kHz and shares CW and 14025 with the cluster spot, so the
        // Club Log row replaces it; the K2ABC QSO, which has no frequency, yields no row.
        var merged = DxpLive.Merge(club, DxpLive.Collect([Spot("3Y0K", 14025.0, "CW", 5), Spot("3Y0K", 14200, "SSB", 5)], "3Y0K", null, Now));
        Assert.Equal([("CLUB LOG", 14025.2), ("CLUSTER", 14200.0)], merged.Select(r => (r.Source, r.Khz)));
        Assert.True(merged[0].InLog);
    }

    [Fact]
    public void Summary_and_Lines_show_each_row_and_its_log_status()
    {
        var rows = new[]
        {
            new DxpNow { Khz = 14025.5, Mode = "CW", Band = "20", Source = "CLUB LOG", AgeSec = 30, InLog = true },
            new DxpNow { Khz = 7150, Mode = "", Band = "", Source = "CLUSTER", AgeSec = 5, InLog = false },
            new DxpNow { Khz = 3520, Mode = "CW", Band = "80", Source = "CLUSTER", AgeSec = 1 },
        };
        // Each row gives its kHz to one decimal and its mode, or "?" when the mode is blank, with
        // rows three spaces apart.
        Assert.Equal("14025.5 CW   7150.0 ?   3520.0 CW", DxpLive.Summary(rows));
        // InLog true, false and null read IN LOG, NOT IN LOG and CHECKING LOG; a blank band drops
        // the band text.
        Assert.Equal(
            "14025.500 kHz  CW 20m  ·  30s  ·  CLUB LOG  ·  IN LOG\n" +
            "7150.000 kHz  ?  ·  5s  ·  CLUSTER  ·  NOT IN LOG\n" +
            "3520.000 kHz  CW 80m  ·  1s  ·  CLUSTER  ·  CHECKING LOG", DxpLive.Lines(rows));
        Assert.Equal("", DxpLive.Summary([]));
    }
}
