using System.Text.Json;

namespace Hcc.Module.Dxp;

/// <summary>
/// Follows one expedition's Club Log live stream, polling it at once and then every 15 s until
/// Stop, a Follow of another call, or Dispose. Current is never null; Updated is raised after each
/// poll that changed it.
/// </summary>
public sealed class ClubLogLiveLink : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly TimeSpan Period = TimeSpan.FromSeconds(15);
    readonly HttpClient _http;
    readonly object _gate = new();
    CancellationTokenSource? _cts;
    string _call = "";
    string? _body;

    public ClubLogLiveLink(HttpClient http, string userAgent)
    {
        _http = http;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    public event Action? Updated;
    public ClubLogLiveSnap Current { get; private set; } = new();

    /// <summary>
    /// Following the call already followed changes nothing; a call under three characters stops.
    /// </summary>
    public void Follow(string call)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        lock (_gate)
        {
            if (_cts != null && call == _call) return;
            Stop();
            if (call.Length < 3) return;
            _call = call;
            _cts = new CancellationTokenSource();
            _ = PollAsync(call, _cts.Token);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
            _call = "";
            _body = null;
            Current = new ClubLogLiveSnap();
        }
    }

    async Task PollAsync(string call, CancellationToken ct)
    {
        string url = DxpeditionPage.Site + "/livestream.php?c=" + Uri.EscapeDataString(call);
        while (!ct.IsCancellationRequested)
        {
            string? body;
            ClubLogLiveSnap snap;
            try
            {
                body = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
                var feed = JsonSerializer.Deserialize<ClubLogLiveSnap>(body, Json);
                snap = new ClubLogLiveSnap { Call = call, Live = feed?.Live == true, Banner = feed?.Banner ?? "", Qsos = feed?.Qsos ?? [] };
            }
            catch
            {
                if (ct.IsCancellationRequested) return;
                // A failed poll is not live; the stream shows again after the next good one.
                body = null;
                snap = new ClubLogLiveSnap { Call = call };
            }
            bool changed;
            lock (_gate)
            {
                if (ct.IsCancellationRequested) return;
                changed = body != _body || Current.Call != call;
                _body = body;
                Current = snap;
            }
            if (changed) Updated?.Invoke();
            try { await Task.Delay(Period, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    public void Dispose()
    {
        Stop();
        _http.Dispose();
    }
}
