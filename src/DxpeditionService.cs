/*
 * Fetches Club Log pages through DxpeditionPage and keeps the expedition list, the selected call,
 * its charts and the caller's log result. One lock guards these values, and readers receive copies
 * or references taken under it. The two generation counters discard responses that a newer open or
 * find has overtaken. The list and recent charts are kept in a JSON file, which is loaded at
 * construction and rewritten after successful fetches. A failure sets Error and leaves the earlier
 * data in place.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Hcc.Module.Dxp;

public sealed class DxpeditionService : IDisposable
{
    readonly HttpClient _http;
    readonly string _cachePath;
    readonly object _gate = new();
    readonly Dictionary<string, DxpeditionCharts> _chartCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _gen rises on every OpenAsync and _findGen on every FindAsync. A fetch applies its result
    /// only if the values it captured are still current.
    /// </summary>
    int _gen, _findGen;
    /// <summary>
    /// Earliest time a list fetch may run again while a list is held.
    /// </summary>
    DateTimeOffset _nextList;
    DxpeditionCharts? _charts;
    DxpeditionLog? _log;
    List<DxpeditionCard> _list = [];
    string _selected = "";
    public DateTimeOffset Updated { get; private set; }
    public string Error { get; private set; } = "";
    public IReadOnlyList<DxpeditionCard> List { get { lock (_gate) return _list.ToArray(); } }
    public string Selected { get { lock (_gate) return _selected; } }
    public DxpeditionCharts? Charts { get { lock (_gate) return _charts; } }
    public DxpeditionLog? Log { get { lock (_gate) return _log; } }

    /// <summary>
    /// Adds the user agent and a text/html Accept header to the client's default headers. Dispose
    /// disposes this client, so the service owns it from here on.
    /// </summary>
    public DxpeditionService(HttpClient http, string cachePath, string userAgent = "HamConsole")
    {
        _http = http;
        _cachePath = cachePath;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/html"));
        LoadCache();
    }

    public async Task RefreshListAsync()
    {
        // Requests are throttled to one per 20 seconds unless the list is empty. The window is set
        // before fetching, so failed attempts are throttled as well.
        if (DateTimeOffset.UtcNow < _nextList && List.Count > 0) return;
        _nextList = DateTimeOffset.UtcNow.AddSeconds(20);
        try
        {
            var cards = DxpeditionPage.ParseList(await _http.GetStringAsync(DxpeditionPage.ListUrl).ConfigureAwait(false)).ToList();
            // An empty parse clears the list and sets an error, but the cache file is only
            // rewritten when cards were found.
            lock (_gate) { _list = cards; Updated = DateTimeOffset.UtcNow; Error = cards.Count == 0 ? "Club Log list was empty" : ""; }
            if (cards.Count > 0) SaveCache();
        }
        catch (Exception ex) { lock (_gate) Error = _list.Count > 0 ? CachedError(ex) : ex.Message; }
    }

    /// <summary>
    /// Selects the call and shows any cached charts at once. It then fetches fresh charts and, when
    /// myCall has at least three characters, looks that call up in the expedition's log.
    /// </summary>
    public async Task OpenAsync(string call, string myCall)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        if (call.Length < 3) return;
        var gen = Interlocked.Increment(ref _gen);
        // findGen is read without being incremented, so a FindAsync begun during this open makes
        // the chained lookup stale.
        var findGen = Volatile.Read(ref _findGen);
        lock (_gate) { _selected = call; if (_chartCache.TryGetValue(call, out var cached)) _charts = cached; }
        try
        {
            var parsed = DxpeditionPage.ParseCharts(call, await _http.GetStringAsync(DxpeditionPage.ChartsUrl(call)).ConfigureAwait(false));
            // Checked again inside the lock, because another OpenAsync can advance _gen between
            // the two reads.
            if (gen != Volatile.Read(ref _gen)) return;
            lock (_gate)
            {
                if (gen != _gen) return;
                _charts = parsed;
                // The previous log result is cleared because it belongs to the earlier charts.
                _log = null; Updated = DateTimeOffset.UtcNow; Error = "";
                _chartCache[call] = parsed;
            }
            SaveCache();
        }
        catch (Exception ex)
        {
            if (gen != Volatile.Read(ref _gen)) return;
            lock (_gate) Error = FailedText(call, ex);
        }
        // The lookup still runs after a failed chart fetch. Only a newer open skips it.
        if (myCall.Trim().Length >= 3) await FindCoreAsync(call, myCall, gen, findGen).ConfigureAwait(false);
    }

    /// <summary>
    /// The current open generation is kept and the find generation is bumped, so any lookup already
    /// in flight is dropped.
    /// </summary>
    public Task FindAsync(string expedition, string call) =>
        FindCoreAsync(expedition, call, Volatile.Read(ref _gen), Interlocked.Increment(ref _findGen));

    async Task FindCoreAsync(string expedition, string call, int gen, int findGen)
    {
        expedition = (expedition ?? "").Trim().ToUpperInvariant();
        call = (call ?? "").Trim().ToUpperInvariant();
        if (expedition.Length < 3 || call.Length < 3) return;
        try
        {
            var parsed = DxpeditionPage.ParseFind(await _http.GetStringAsync(DxpeditionPage.FindUrl(expedition, call)).ConfigureAwait(false), call);
            if (gen != Volatile.Read(ref _gen) || findGen != Volatile.Read(ref _findGen)) return;
            lock (_gate)
            {
                // The result is also dropped if the user has since selected a different
                // expedition.
                if (gen != _gen || findGen != _findGen || !string.Equals(_selected, expedition, StringComparison.OrdinalIgnoreCase)) return;
                _log = parsed;
                Error = "";
            }
        }
        catch (Exception ex)
        {
            if (gen != Volatile.Read(ref _gen)) return;
            lock (_gate) Error = FailedText(expedition, ex);
        }
    }
    public void Dispose() => _http.Dispose();
    /// <summary>
    /// A failed fetch for the call whose charts are shown says the data is cached; else its message.
    /// </summary>
    string FailedText(string call, Exception ex) =>
        _charts?.Call.Equals(call, StringComparison.OrdinalIgnoreCase) == true ? CachedError(ex) : ex.Message;
    /// <summary>
    /// The time is shown as "yyyy-MM-dd HH:mm UTC", or as the word "data" when nothing has been
    /// fetched or loaded.
    /// </summary>
    string CachedError(Exception ex) =>
        "Club Log offline · cached " + (Updated != default ? Updated.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) : "data") + " · " + ex.Message;

    void LoadCache()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_cachePath) || !File.Exists(_cachePath)) return;
            var cache = JsonSerializer.Deserialize<DiskCache>(File.ReadAllText(_cachePath));
            if (cache == null) return;
            lock (_gate)
            {
                // Entries whose call is under three characters are discarded, matching the minimum
                // that the open and find calls enforce.
                _list = (cache.List ?? []).Where(x => x.Call.Length >= 3).ToList();  // ?? [] covers List=null too
                _chartCache.Clear();
                foreach (var charts in cache.Charts ?? [])
                    if (charts.Call.Length >= 3) _chartCache[charts.Call] = charts;
                Updated = cache.Updated;
            }
        }
        catch { /* stale cache is optional; a corrupt few KB shouldn't stop launch */ }
    }

    void SaveCache()
    {
        try
        {
            DiskCache cache;
            // Only the twelve charts added last are saved, which keeps the cache file small.
            lock (_gate) cache = new DiskCache { Updated = Updated, List = _list.ToArray(), Charts = _chartCache.Values.TakeLast(12).ToArray() };
            // A path without a directory part gives an empty name, and nothing is saved.
            var directory = Path.GetDirectoryName(_cachePath);
            if (string.IsNullOrWhiteSpace(directory)) return;
            Directory.CreateDirectory(directory);
            // Writing a temporary file and moving it over the old one means a failed write leaves
            // the earlier cache intact.
            var temp = _cachePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(cache));
            File.Move(temp, _cachePath, true);
        }
        catch { /* cache is best-effort; the next live fetch will replace it */ }
    }

    /// <summary>
    /// JSON shape of the cache file. Both arrays may be missing or null when it is read back.
    /// </summary>
    sealed class DiskCache
    {
        public DateTimeOffset Updated { get; init; }
        public DxpeditionCard[]? List { get; init; }
        public DxpeditionCharts[]? Charts { get; init; }
    }
}
