// Stands in for the host program, which can't be had: a console that builds a station, creates the
// real DxpModule, starts and activates it, then hands it one typed command a line:
//   spot CALL KHZ MODE [comment…]   add a cluster spot stamped now
//   snap                            print Snapshot() as JSON
//   lines CALL                      print DxpLive.Summary and DxpLive.Lines of CALL's spots
//   OP [json]                       hand OP to HandleAsync and print its reply
//   quit                            deactivate, dispose and exit
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using HamCommandCenter.Modules;
using Hcc.Module.Dxp;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Host MYCALL DATAROOT");
    return 1;
}
var station = new Station(args[0].ToUpperInvariant(), args[1], Console.Out);
var module = new DxpModule();
var json = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
Console.WriteLine($"module {module.Manifest.Id} {module.Manifest.Name} {module.Manifest.Version}");
await module.StartAsync(station, default);
await module.ActivateAsync(ActivationReason.Opened, default);
for (string? line; (line = Console.ReadLine()?.Trim()) != null && line != "quit";)
{
    var words = line.Split(' ', 2, StringSplitOptions.TrimEntries);
    if (words[0] == "spot")
    {
        var spot = (words.Length > 1 ? words[1] : "").Split(' ', 4, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (spot.Length < 3 || !double.TryParse(spot[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double khz))
        {
            Console.WriteLine("usage: spot CALL KHZ MODE [comment…]");
            continue;
        }
        station.Spots.Add(new SpotInfo
        {
            Callsign = spot[0].ToUpperInvariant(), FrequencyKhz = khz, Mode = spot[2].ToUpperInvariant(),
            Band = station.Radio.Bands.Band((long)Math.Round(khz * 1000)), Source = "CLUSTER",
            Comment = spot.Length > 3 ? spot[3] : "", Utc = DateTimeOffset.UtcNow,
        });
    }
    else if (words[0] == "snap")
        Console.WriteLine(JsonSerializer.Serialize(module.Snapshot(), json));
    else if (words[0] == "lines")
    {
        var rows = DxpLive.Collect(station.Spots.Current(), words.Length > 1 ? words[1] : "", null, DateTimeOffset.UtcNow);
        Console.WriteLine(DxpLive.Summary(rows));
        Console.WriteLine(DxpLive.Lines(rows));
    }
    else if (words[0].Length > 0)
    {
        JsonElement msg;
        try { msg = JsonDocument.Parse(words.Length > 1 ? words[1] : "{}").RootElement; }
        catch (JsonException ex)
        {
            Console.WriteLine("not JSON: " + ex.Message);
            continue;
        }
        var reply = await module.HandleAsync(words[0], msg, default);
        Console.WriteLine((reply.Success ? "ok " : "failed ") + reply.Text);
    }
}
await module.DeactivateAsync(default);
await module.DisposeAsync();
return 0;
