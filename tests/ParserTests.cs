
/*
 * Checks that the page parsers return empty but fully formed results when a page has no content,
 * and that the live-log helpers turn megahertz text into kilohertz, group contacts by mode and
 * band, and build a status line.
 */
namespace Hcc.Module.Dxp.Tests;

public class ParserTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("<html><body>maintenance</body></html>")]
    [InlineData("<p>maintenance</p>\n<!---->\n<!---->\n</body>")]
    public void Every_page_parser_gives_empty_values_for_a_blank_page(string? html)
    {
        Assert.Empty(DxpeditionPage.ParseList(html));
        var charts = DxpeditionPage.ParseCharts("3y0k", html);
        // Even for a blank page, the requested call comes back uppercased, and the arrays are
        // empty rather than null.
        Assert.Equal(("3Y0K", 0, "", 0, 0), (charts.Call, charts.Qsos, charts.FirstQso, charts.Bands.Length, charts.DaysActive.Length));
        var log = DxpeditionPage.ParseFind(html, "k1abc");
        Assert.Equal(("K1ABC", false, "", 0), (log.Call, log.InLog, log.Grid, log.Slots.Length));
    }

    [Fact]
    public void ClubLogLive_reads_frequencies_summarizes_modes_and_writes_the_status_line()
    {
        // The text is trimmed and scaled from MHz to kHz, and text that cannot be parsed yields 0.
        Assert.Equal(14025.5, ClubLogLive.ToKhz(" 14.0255 "));
        Assert.Equal(0, ClubLogLive.ToKhz(""));
        Assert.Equal(0, ClubLogLive.ToKhz("n/a"));

        ClubLogQso Qso(string mhz, string mode, string band, long epoch, string when = "") => new() { Mhz = mhz, Mode = mode, Band = band, Epoch = epoch, When = when };
        var qsos = new[]
        {
            Qso("7.005", "CW", "40", 105, "12:05"), Qso("14.195", "SSB", "20", 104), Qso("14.030", "CW", "20", 103),
            Qso("14.025", "CW", "20", 101), Qso("7.002", "CW", "40", 100),
        };
        var kpi = ClubLogLive.Summarize(qsos);
        Assert.Equal(5, kpi.Count);
        Assert.Equal([("CW", 4), ("SSB", 1)], kpi.Modes.Select(m => (m.Mode, m.Count)));
        // Each band counts two CW contacts, and its frequency is taken from the band's newest
        // contact: 7.005 at epoch 105 and 14.030 at epoch 103.
        Assert.Equal([("40", "7.005", 2), ("20", "14.030", 2)], kpi.Modes[0].Spots.Select(s => (s.Band, s.Mhz, s.Count)));

        var snap = new ClubLogLiveSnap { Call = "3Y0K", Live = true, Banner = "QRV 160m tonight", Qsos = qsos };
        // Call, LIVE, QSO count, last time and banner text are joined with middle dots.
        Assert.Equal("3Y0K · LIVE · 5 QSOs · last 12:05 · QRV 160m tonight", ClubLogLive.Banner(snap));
    }
}
