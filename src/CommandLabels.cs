using System.Text.RegularExpressions;

namespace CommandOverlay;

public static class CommandLabels
{
    /// <summary>KEEP SKETCH-LIKE COMPACT TEXT BUT CAPITALIZE EACH DISPLAYED INDIVIDUAL WORD</summary>
    public static string Compact(string value)
      => string.Concat(Regex.Matches(value, @"[\p{L}\p{N}]+").Select(m => char.ToUpperInvariant(m.Value[0]) + m.Value[1..]));
}
