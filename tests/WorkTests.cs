/*
 * Starts the module with a station whose CAT output goes to a StringWriter, then sends "work"
 * requests and checks both the reply text and the exact CAT transcript.
 */
using System.Text.Json;
using HamCommandCenter.Modules;

namespace Hcc.Module.Dxp.Tests;

public class WorkTests
{
    [Fact]
    public async Task Work_halts_then_tunes_by_mode_and_refuses_a_frequency_outside_the_bands()
    {
        var cat = new StringWriter();
        await using var module = new DxpModule();
        await module.StartAsync(new Station("K1ABC", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), cat), default);
        async Task<ModuleReply> Work(string json) => await module.HandleAsync("work", JsonDocument.Parse(json).RootElement, default);

        // The frequency may be given as a number or a string, and the reply shows it in kHz with
        // one decimal and the mode uppercased.
        Assert.Equal("QSY 14025.5 CW-R", (await Work("""{"mhz":14.0255,"mode":"cw-r"}""")).Text);
        Assert.Equal("QSY 14074.0 FT8", (await Work("""{"mhz":"14.074","mode":"FT8"}""")).Text);
        Assert.Equal("QSY 7150.0 USB", (await Work("""{"mhz":7.15,"mode":"USB"}""")).Text);
        var refused = await Work("""{"mhz":"15.5","mode":"CW"}""");
        Assert.Equal((false, "DXP: 15.500 MHz?"), (refused.Success, refused.Text));
        Assert.False((await Work("""{"mhz":"abc"}""")).Success);
        // Each accepted request writes halt, tune (or data for FT8), then dial, with hertz values;
        // USB tunes as SSB, and the refused requests write nothing.
        Assert.Equal(
            "CAT halt\nCAT tune 14025500 CW\nCAT dial 14025500\n" +
            "CAT halt\nCAT data 14074000 0\nCAT dial 14074000\n" +
            "CAT halt\nCAT tune 7150000 SSB\nCAT dial 7150000\n", cat.ToString().ReplaceLineEndings("\n"));
    }
}
