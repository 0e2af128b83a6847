namespace MediaManager.Core;

/// <summary>
/// What the library knows about file types beyond their media kind.
/// </summary>
public static class MediaCapabilities
{
    /// <summary>
    /// Source code and scripts, dotted and case-insensitive. Data formats such as .csv belong to
    /// the spreadsheets, and no extension may stand in another <see cref="FileCategories"/> list.
    /// </summary>
    public static readonly IReadOnlySet<string> CodeExtensions = new HashSet<string>(
        ("c h cpp cc cxx hpp hh cs csx vb fs fsx java kt kts scala groovy go rs swift m mm dart " +
         "py pyw rb php pl pm lua r jl hs ex exs erl clj elm zig nim asm " +
         "js mjs cjs ts tsx jsx vue svelte html htm css scss sass less sql " +
         "sh bash zsh fish ps1 psm1 bat cmd").Split(' ').Select(extension => "." + extension),
        StringComparer.OrdinalIgnoreCase);
}
