namespace Hcc.Module.Dxp;

/// <summary>
/// Holds the station's text lookup; a word the host gives no text for is used as it is.
/// </summary>
public static class DxpText
{
    public static Func<string, string> Lookup { get; set; }

    public static string T(string text) => Lookup?.Invoke(text) is { Length: > 0 } t ? t : text;
}
