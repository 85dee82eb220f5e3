using System.Globalization;
using System.Net;
using System.Text;

namespace ClubLogStandIn;

/// <summary>
/// Stands in for Club Log's web site: the expedition list, charts, log search and live feed, each
/// computed from expeditions.csv (call, entity, CQ zone, grid, OQRS, live stream, star, banner) and
/// qsos.csv (expedition, worked call, UTC time, MHz, band, mode), re-read at every request.
/// </summary>
public static class ClubLogSite
{
    public static WebApplication Build(string data, string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        app.MapGet("/expeditions.php", () => Html(List(data)));
        app.MapGet("/charts/{page?}", (string? c, string? a, string? hisCall) =>
            Html(a == "find" ? Find(data, Upper(c), Upper(hisCall)) : Charts(data, Upper(c))));
        app.MapGet("/livestream.php", (string? c) => Live(data, Upper(c)));
        return app;
    }

    static string List(string data)
    {
        var page = new StringBuilder("<table><tr><th>Callsign</th><th>Entity</th><th>Days</th><th>First QSO</th>" +
                                     "<th>Last QSO</th><th>QSOs</th><th>Uniques</th><th>Dupes</th><th></th><th></th></tr>\n");
        var logs = Logs(data);
        foreach (var (e, log) in Expeditions(data).Select(e => (e, logs[e[0]].ToList())).OrderByDescending(x => x.Item2.FirstOrDefault()?.Utc))
        {
            string call = Enc(e[0]);
            page.Append($"<tr><td><a href=\"/expeditions/{call}\">{call}</a>{(Flag(e[6]) ? " ★" : "")}</td><td>{Enc(e[1])}</td>")
                .Append($"<td>{Days(log)}</td>")
                .Append($"<td>{log.LastOrDefault()?.Utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}</td>")
                .Append($"<td>{log.FirstOrDefault()?.Utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}</td>")
                .Append($"<td>{log.Count}</td><td>{Uniques(log)}</td><td>{Dupes(log)}</td>")
                .Append($"<td>{(Flag(e[4]) ? "OQRS" : "")}</td>")
                .Append($"<td>{(Flag(e[5]) ? $"<a href=\"/livestream.php?c={call}\">live</a>" : "")}</td></tr>\n");
        }
        return page.Append("</table>").ToString();
    }

    static string Charts(string data, string call)
    {
        var log = Log(data, call);
        var modes = Modes(log);
        string When(Qso? q) => q?.Utc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "";
        var page = new StringBuilder($"<h2>{Enc(call)}</h2>\nFirst QSO: {When(log.LastOrDefault())}<br>\n")
            .Append($"Last QSO: {When(log.FirstOrDefault())}<br>\nNumber of days: {Days(log)}<br>\n")
            .Append($"Total QSOs: {log.Count}<br>\nUnique Calls: {Uniques(log)}<br>\nDuplicate QSOs: {Dupes(log)}<br>\n")
            .Append("<h3>Band/Mode breakdown</h3>\n<table><tr><th>Band</th>")
            .Append(string.Concat(modes.Select(m => $"<th>{Enc(m)}</th>"))).Append("<th>Total</th></tr>\n");
        foreach (var band in Bands(log))
        {
            var onBand = log.Where(q => q.Band == band).ToList();
            page.Append($"<tr><th>{Enc(band)}m</th>")
                .Append(string.Concat(modes.Select(m => $"<td>{onBand.Count(q => q.Mode == m)}</td>")))
                .Append($"<td>{onBand.Count}</td><td>{Pct(onBand.Count, log.Count)}</td></tr>\n");
        }
        page.Append("</table>\n<h3>Daily QSOs</h3>\n<table><tr><th>Date</th><th>QSOs</th><th>Uniques</th></tr>\n");
        foreach (var day in log.GroupBy(q => q.Utc.Date))
            page.Append($"<tr><th>{day.Key:yyyy-MM-dd}</th><td>{day.Count()}</td><td>{Uniques(day)}</td></tr>\n");
        return page.Append("</table>").ToString();
    }

    static string Find(string data, string call, string hisCall)
    {
        var exp = Expeditions(data).FirstOrDefault(e => e[0] == call) ?? ["", "", "", "", "", "", "", ""];
        var log = Log(data, call);
        var bands = Bands(log);
        var worked = log.Where(q => q.Call == hisCall).Select(q => $"c{q.Band}{q.Mode}").Distinct().ToList();
        var page = new StringBuilder($"<h4>{Enc(hisCall)} {(worked.Count > 0 ? "worked" : "not worked")} by {Enc(call)}</h4>\n")
            .Append($"<b>Propagation</b> from <a href=\"/\">{Enc(exp[1])}</a> ZONE: {Enc(exp[2])}\n<table><tr><th></th>")
            .Append(string.Concat(bands.Select(b => $"<th>{Enc(b)}m</th>"))).Append("</tr>\n");
        foreach (var mode in Modes(log))
            page.Append($"<tr><th>{Enc(mode)}</th>")
                .Append(string.Concat(bands.Select(b => $"<td id=\"c{b}{mode}\">{(worked.Contains($"c{b}{mode}") ? "X" : "")}</td>")))
                .Append("</tr>\n");
        return page.Append($"</table>\n<!--{Enc(exp[3])}-->\n<!--{string.Join(",", worked)}-->\n</body>").ToString();
    }

    static IResult Live(string data, string call)
    {
        var exp = Expeditions(data).FirstOrDefault(e => e[0] == call);
        return Results.Json(new
        {
            call,
            live = exp != null && Flag(exp[5]),
            banner = exp?[7] ?? "",
            qsos = Log(data, call).Take(30).Select(q => new
            {
                call = q.Call, mhz = q.Mhz, mode = q.Mode, band = q.Band,
                epoch = q.Utc.ToUnixTimeSeconds(), when = q.Utc.ToString("HH:mm 'UTC'", CultureInfo.InvariantCulture),
            }),
        });
    }

    static IEnumerable<string[]> Csv(string data, string file, int fields) =>
        File.ReadAllLines(Path.Combine(data, file))
            .Where(line => line.Trim().Length > 0 && !line.StartsWith('#'))
            .Select(line => line.Split(',', fields, StringSplitOptions.TrimEntries))
            .Where(f => f.Length == fields)
            .Select(f => f.Select((v, i) => i == 0 ? v.ToUpperInvariant() : v).ToArray());

    static List<string[]> Expeditions(string data) => Csv(data, "expeditions.csv", 8).ToList();

    /// <summary>Each expedition's QSOs, newest first.</summary>
    static ILookup<string, Qso> Logs(string data) =>
        Csv(data, "qsos.csv", 6)
            .Select(f => (Expedition: f[0], Qso: new Qso(f[1].ToUpperInvariant(),
                DateTimeOffset.Parse(f[2], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                f[3], f[4].TrimEnd('m', 'M'), f[5].ToUpperInvariant())))
            .OrderByDescending(x => x.Qso.Utc).ToLookup(x => x.Expedition, x => x.Qso);

    static List<Qso> Log(string data, string call) => Logs(data)[call].ToList();

    static string[] Modes(List<Qso> log) => log.Select(q => q.Mode).Distinct().Order().ToArray();

    static int Days(List<Qso> log) => log.Select(q => q.Utc.Date).Distinct().Count();

    static string[] Bands(List<Qso> log) =>
        log.Select(q => q.Band).Distinct().OrderByDescending(b => int.TryParse(b, out int m) ? m : 0).ToArray();

    static int Uniques(IEnumerable<Qso> log) => log.Select(q => q.Call).Distinct().Count();

    /// <summary>A QSO that repeats an earlier one's call, band and mode is a dupe.</summary>
    static string Dupes(List<Qso> log)
    {
        int dupes = log.Count - log.Select(q => (q.Call, q.Band, q.Mode)).Distinct().Count();
        return $"{dupes} ({Pct(dupes, log.Count)})";
    }

    static string Pct(int part, int all) => (all == 0 ? 0 : 100.0 * part / all).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    static bool Flag(string value) => value is "1" or "yes" or "true";
    static string Upper(string? value) => (value ?? "").Trim().ToUpperInvariant();
    static string Enc(string value) => WebUtility.HtmlEncode(value);
    static IResult Html(string body) => Results.Content(body, "text/html; charset=utf-8");
}
