namespace SolriRen.Shared.Localization;

public static class Languages
{
    /// <summary>Language codes with their names written in that language.</summary>
    public static IReadOnlyList<(string Code, string NativeName)> Supported { get; } =
    [
        ("en", "English"),
        ("ro", "Română"),
    ];
}
