namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's answer to a panel operation: success and the text to show.
/// </summary>
public sealed class ModuleReply
{
    public bool Success { get; init; }
    public string Text { get; init; } = "";

    public static ModuleReply Ok { get; } = new() { Success = true };
    public static ModuleReply Fail(string text) => new() { Text = text };
    public static ModuleReply Done(string text) => new() { Success = true, Text = text };
}
