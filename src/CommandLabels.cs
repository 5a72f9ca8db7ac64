using System.Text.RegularExpressions;

namespace CommandOverlay;

public static class CommandLabels
{
    /// <summary>Joins the words of a label into one compact name, each word starting with a capital.</summary>
    public static string Compact(string value)
      => string.Concat(Regex.Matches(value, @"[\p{L}\p{N}]+").Select(m => char.ToUpperInvariant(m.Value[0]) + m.Value[1..]));
}
