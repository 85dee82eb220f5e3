/*
 * Builds Club Log addresses and turns three HTML pages into data: the expedition list, one
 * expedition's chart page and the page that finds a call in its log. The class keeps no state, and
 * parsing uses regular expressions rather than a DOM. Rows, header cells and data cells are cut
 * out by tag patterns. Text strips tags, decodes entities and collapses whitespace. Int takes the
 * first integer once commas are removed. A section or label that cannot be found gives an empty
 * string, a zero or an empty array.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Hcc.Module.Dxp;

public static class DxpeditionPage
{
    /// <summary>
    /// Club Log's address: CLUBLOG_URL when it is set, else the real site.
    /// </summary>
    public static string Site =>
        Environment.GetEnvironmentVariable("CLUBLOG_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://clublog.org";

    public static string ListUrl => Site + "/expeditions.php";

    /// <summary>
    /// The call is trimmed and escaped, and null becomes empty, so " k1abc " gives
    /// "/charts/?c=k1abc".
    /// </summary>
    public static string ChartsUrl(string call) =>
        Site + "/charts/?c=" + Uri.EscapeDataString((call ?? "").Trim());

    public static string FindUrl(string expedition, string call) =>
        Site + "/charts/index.php?c=" + Uri.EscapeDataString((expedition ?? "").Trim()) +
        "&a=find&sa=findCall&hisCall=" + Uri.EscapeDataString((call ?? "").Trim());

    /// <summary>
    /// Only rows with at least eight td cells and an /expeditions/ link in the first cell become
    /// cards, so header rows made of th cells are dropped. Columns 2 to 8 hold entity, days, first,
    /// last, QSOs, uniques and dupes in that order. The OQRS, stream and star flags come from text
    /// searches over the row or first cell.
    /// </summary>
    public static IReadOnlyList<DxpeditionCard> ParseList(string? html)
    {
        var cards = new List<DxpeditionCard>();
        if (string.IsNullOrWhiteSpace(html)) return cards;
        foreach (Match tr in Regex.Matches(html, "<tr\\b[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            var cells = Regex.Matches(tr.Groups[1].Value, "<td\\b[^>]*>(.*?)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (cells.Count < 8) continue;
            var callHtml = cells[0].Groups[1].Value;
            // The capture stops at a quote, '#' or whitespace, so href="/expeditions/ab1c#top"
            // yields "ab1c", which is then URL-decoded and upper-cased.
            var link = Regex.Match(callHtml, "/expeditions/([^\"'#\\s]+)", RegexOptions.IgnoreCase);
            if (!link.Success) continue;
            var call = WebUtility.UrlDecode(link.Groups[1].Value).Trim().ToUpperInvariant();
            if (call.Length < 3) continue;
            var rowHtml = tr.Groups[1].Value;
            cards.Add(new DxpeditionCard
            {
                Call = call, Entity = Text(cells[1].Groups[1].Value), Days = Int(Text(cells[2].Groups[1].Value)),
                First = Text(cells[3].Groups[1].Value), Last = Text(cells[4].Groups[1].Value),
                Qsos = Int(Text(cells[5].Groups[1].Value)), Uniques = Int(Text(cells[6].Groups[1].Value)),
                Dupes = Text(cells[7].Groups[1].Value),
                Oqrs = rowHtml.Contains("cart-2x", StringComparison.OrdinalIgnoreCase) || rowHtml.Contains("OQRS", StringComparison.OrdinalIgnoreCase),
                Stream = rowHtml.Contains("livestream", StringComparison.OrdinalIgnoreCase), Star = callHtml.Contains('★'),
            });
        }
        return cards;
    }

    /// <summary>
    /// Reads the "Band/Mode breakdown" table, the "Daily QSOs" table and labelled summary values.
    /// Any of these that is absent leaves its fields empty or zero.
    /// </summary>
    public static DxpeditionCharts ParseCharts(string call, string? html)
    {
        html ??= "";
        string[] modes = [];
        var bands = new List<DxpeditionBand>();
        var mrows = Rows(TableAfter(html, "Band/Mode breakdown"));
        if (mrows.Count > 0)
        {
            // Mode names come from the first row's header cells, with "Band" and any total column
            // left out, so cell i of a later row belongs to modes[i].
            modes = Headings(mrows[0]).Where(h => !IsTotal(h) && !h.Equals("Band", StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (var row in mrows.Skip(1))
            {
                var headings = Headings(row);
                var cells = Cells(row);
                if (headings.Count == 0 || cells.Count == 0) continue;
                var band = headings[0];
                if (IsTotal(band)) continue;
                var values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < modes.Length && i < cells.Count; i++) values[modes[i]] = Int(cells[i]);
                // With modes [CW, SSB] and cells ["10","20","30","5%"], CW is 10, SSB is 20, Total
                // is 30 and Pct is "5%". With only ["10","20"], Total is the sum, 30, and Pct is
                // empty.
                var total = cells.Count > modes.Length ? Int(cells[modes.Length]) : values.Values.Sum();
                var pct = cells.Count > modes.Length + 1 ? cells[modes.Length + 1] : "";
                bands.Add(new DxpeditionBand { Band = band, Modes = values, Total = total, Pct = pct });
            }
        }
        var days = new List<DxpeditionDay>();
        // The header row is skipped and at most 14 day rows are read. Uniques is 0 when a row has
        // a single data cell.
        foreach (var row in Rows(TableAfter(html, "Daily QSOs")).Skip(1).Take(14))
        {
            var headings = Headings(row); var cells = Cells(row);
            if (headings.Count == 0 || cells.Count == 0) continue;
            days.Add(new DxpeditionDay { Date = headings[0], Qsos = Int(cells[0]), Uniques = cells.Count > 1 ? Int(cells[1]) : 0 });
        }
        return new DxpeditionCharts
        {
            Call = (call ?? "").Trim().ToUpperInvariant(), FirstQso = Field(html, "First QSO"),
            LastQso = Field(html, "Last QSO"), Days = Field(html, "Number of days"),
            Qsos = Int(Field(html, "Total QSOs")), Uniques = Int(Field(html, "Unique Calls")),
            Dupes = DupeField(html), Modes = modes, Bands = bands.ToArray(), DaysActive = days.ToArray(),
        };
    }

    /// <summary>
    /// Reads the find-call page. Visible markup before the first HTML comment gives the headline,
    /// entity and zone. The first comment's body is taken as the grid. The second is a comma list
    /// of cell ids that count as logged.
    /// </summary>
    public static DxpeditionLog ParseFind(string? html, string call)
    {
        html ??= "";
        // Only markup before the first "<!--" is searched, so text inside the comments cannot
        // match the visible patterns.
        var main = html.Split("<!--")[0];
        var h4 = Regex.Match(main, "<h4>(.*?)</h4>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var prop = Regex.Match(main, "Propagation</b>\\s*from\\s*<a[^>]*>([^<]+)", RegexOptions.IgnoreCase);
        // Falls back to any "from <a>…</a>" link when the "Propagation</b>" form is absent.
        if (!prop.Success) prop = Regex.Match(main, "from\\s*<a[^>]*>([^<]+)</a>", RegexOptions.IgnoreCase);
        var zone = Regex.Match(main, "ZONE:\\s*([0-9]+)", RegexOptions.IgnoreCase);
        var parts = html.Split("<!--").Select(part => part.Split("-->")[0]).ToArray();
        var grid = parts.Length > 1 ? Text(parts[1]) : "";
        // A grid longer than eight characters or still holding markup is treated as absent.
        if (grid.Length > 8 || grid.Contains('<')) grid = "";
        var logged = new HashSet<string>((parts.Length > 2 ? parts[2].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : []), StringComparer.OrdinalIgnoreCase);
        var modes = new List<string>(); var bands = new List<string>(); var slots = new List<DxpeditionSlot>();
        foreach (Match tr in Regex.Matches(main, "<tr\\b[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            var headings = Headings(tr.Groups[1].Value);
            var ids = Regex.Matches(tr.Groups[1].Value, "id=['\"]?(c\\d+[A-Za-z0-9]+)", RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value).ToList();
            // A row without slot ids is a header row. Only the first header row that yields
            // numeric labels fills Bands, for example "160m" becoming "160".
            if (ids.Count == 0)
            {
                if (bands.Count == 0)
                    foreach (var heading in headings)
                    {
                        var label = heading.Trim().TrimEnd('m', 'M');
                        if (int.TryParse(label, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) bands.Add(label);
                    }
                continue;
            }
            // The mode is the first non-empty header cell that does not end in a lowercase 'm', so
            // band labels such as "20m" are skipped.
            var mode = headings.FirstOrDefault(h => h.Length > 0 && !h.EndsWith('m')) ?? "";
            if (mode.Length == 0) continue;
            if (!modes.Contains(mode, StringComparer.OrdinalIgnoreCase)) modes.Add(mode);
            foreach (var id in ids)
            {
                // For id "c20CW" the band is "20". The slot counts as worked only if that exact
                // id, ignoring case, is in the logged list.
                var match = Regex.Match(id, "^c(\\d+)([A-Za-z0-9]+)$", RegexOptions.IgnoreCase);
                if (match.Success) slots.Add(new DxpeditionSlot { Band = match.Groups[1].Value, Mode = mode, Worked = logged.Contains(id) });
            }
        }
        var headline = h4.Success ? Text(h4.Groups[1].Value) : "";
        // True when any id is logged, or when the headline says "worked" without "not worked". A
        // headline of "Not worked yet" gives false.
        var inLog = logged.Count > 0 || (headline.Length > 0 && !headline.Contains("not worked", StringComparison.OrdinalIgnoreCase) &&
            headline.Contains("worked", StringComparison.OrdinalIgnoreCase));
        return new DxpeditionLog
        {
            Call = (call ?? "").Trim().ToUpperInvariant(), Headline = headline,
            Entity = prop.Success ? Text(prop.Groups[1].Value) : "", Zone = zone.Success ? zone.Groups[1].Value : "",
            Grid = grid, InLog = inLog, Modes = modes.ToArray(), Bands = bands.ToArray(), Slots = slots.ToArray(),
        };
    }

    /// <summary>
    /// Finds the first "&lt;table" after the heading and cuts through the next "&lt;/table&gt;",
    /// tags included. Any missing piece gives "", and Rows then returns no rows.
    /// </summary>
    static string TableAfter(string html, string heading)
    {
        var h = html.IndexOf(heading, StringComparison.OrdinalIgnoreCase);
        if (h < 0) return "";
        var start = html.IndexOf("<table", h, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return "";
        var end = html.IndexOf("</table>", start, StringComparison.OrdinalIgnoreCase);
        return end < 0 ? "" : html[start..(end + "</table>".Length)];
    }
    /// <summary>
    /// Returns each row's inner HTML, so Headings and Cells can split th and td cells from the same
    /// row.
    /// </summary>
    static List<string> Rows(string table)
    {
        var rows = new List<string>();
        foreach (Match m in Regex.Matches(table, "<tr\\b[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            rows.Add(m.Groups[1].Value);
        return rows;
    }
    static List<string> Headings(string row)
    {
        var cells = new List<string>();
        foreach (Match m in Regex.Matches(row, "<th\\b[^>]*>(.*?)</th>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            cells.Add(Text(m.Groups[1].Value));
        return cells;
    }
    static List<string> Cells(string row)
    {
        var cells = new List<string>();
        foreach (Match m in Regex.Matches(row, "<td\\b[^>]*>(.*?)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            cells.Add(Text(m.Groups[1].Value));
        return cells;
    }
    /// <summary>
    /// Captures up to the next '&lt;' or line break after "label:", so "Total QSOs:
    /// 12,345&lt;br&gt;" gives "12,345".
    /// </summary>
    static string Field(string html, string label)
    {
        var m = Regex.Match(html, Regex.Escape(label) + "\\s*:\\s*([^<\\r\\n]+)", RegexOptions.IgnoreCase);
        return m.Success ? Text(m.Groups[1].Value) : "";
    }
    /// <summary>
    /// "Duplicate QSOs: 1,234 (5.6%)" gives "1,234 (5.6%)". Without the bracketed part the result
    /// is empty.
    /// </summary>
    static string DupeField(string html)
    {
        var m = Regex.Match(html, "Duplicate QSOs:\\s*([0-9,]+)\\s*\\(([^)]+)\\)", RegexOptions.IgnoreCase);
        return m.Success ? Text(m.Groups[1].Value) + " (" + Text(m.Groups[2].Value) + ")" : "";
    }
    static bool IsTotal(string text) =>
        text.Equals("Total", StringComparison.OrdinalIgnoreCase) ||
        text.Equals("Totals", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("Total ", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Commas are removed first, then the first signed digit run is parsed, so "1,234 QSOs" gives
    /// 1234. No digits, or a value beyond the int range, gives 0.
    /// </summary>
    static int Int(string? text)
    {
        text = (text ?? "").Replace(",", "", StringComparison.Ordinal).Trim();
        var m = Regex.Match(text, "-?\\d+");
        return m.Success && int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }
    /// <summary>
    /// Tags are replaced before entities are decoded, so an encoded "&amp;lt;b&amp;gt;" stays as
    /// visible "&lt;b&gt;" text and is not stripped. "&lt;b&gt;A&lt;/b&gt;&amp;amp;B" becomes "A
    /// &amp;B".
    /// </summary>
    static string Text(string html) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]+>", " ")), "\\s+", " ").Trim();
}
