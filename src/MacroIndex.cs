using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CommandOverlay;

public sealed class MacroEntry
{
    public string Family { get; set; } = "Classic";
    public string MacroId { get; set; } = "";
    public string LibraryId { get; set; } = "";
    public string IconId { get; set; } = "";
    public string Command { get; set; } = "";
    public string Label { get; set; } = "";
    public string Script { get; set; } = "";
    public string ArtworkContext { get; set; } = "";
    public string ContextText { get; set; } = "";
    public string? Light { get; set; }
    public string? Dark { get; set; }
    public bool ToolbarBound { get; set; }
    public string? ArtworkKey { get; set; }
    public bool NativeResource { get; set; }

    // A captionless entry keeps the title of the one it replaces, as long as both
    // scripts read the same.
    public void InheritMissingCaption(MacroEntry? previous)
    {
        if (string.IsNullOrWhiteSpace(Label) && previous != null
            && MacroSyntax.Parse(Script).SequenceEqual(MacroSyntax.Parse(previous.Script)))
            Label = previous.Label;
    }

    // !/'/_ switch echo off and # marks a comment, all of which run a command once;
    // * turns one into a loop, which is what makes a script a repeat.
    [JsonIgnore]
    public bool Repeats => Regex.IsMatch(Script, @"(?:^|\s)[!\'_#%-]*\*");

    [JsonIgnore]
    public string[] Contexts { get; set; } = Array.Empty<string>();
    [JsonIgnore]
    public string[] Tokens { get; set; } = Array.Empty<string>();

    public string IconKey
    {
        get
        {
            // Priority: content hash, then bitmap id, then the light or dark resource name.
            if (ArtworkKey != null) return ArtworkKey;
            return string.IsNullOrEmpty(IconId) ? Light ?? Dark ?? "" : IconId;
        }
    }
}

// How a macro's script becomes tokens. Pure, and lives here next to the entry it indexes.
public static class MacroSyntax
{
    /// <summary>
    /// A token is a quoted string with backslash escapes, a run without whitespace or =, or a lone
    /// =.
    /// </summary>
    private static readonly Regex Lex = new("\"(?:[^\"\\\\]|\\\\.)*\"|[^\\s=]+|=",
        RegexOptions.Compiled);

    public static string[] Parse(string source)
    {
        var tokens = new List<string>();
        foreach (var line in source.Replace("\r", "").Split('\n'))
        {
            // Whole comment lines are skipped; a later ; token ends only the rest of its own line.
            if (line.TrimStart().StartsWith(';')) continue;
            foreach (Match m in Lex.Matches(line))
            {
                var token = m.Value;
                if (token.StartsWith(';')) break;
                if (!token.StartsWith('"'))
                    // Rhino's echo modifiers are positional: !'_*Printtofile is one
                    // command with two modifiers. They switch echoing off or on and
                    // say nothing about what the command does.
                    token = token.TrimStart('!', '\'', '_', '*', '#', '%').ToLowerInvariant();
                // A token made only of modifiers, such as a lone _, contributes nothing.
                if (token.Length == 0) continue;
                // The first token also loses its dash prefix; a leading NoEcho or Echo
                // only switches echoing and is dropped.
                if (tokens.Count == 0)
                {
                    // Only the first token loses - and _ so that "-_Line" and "Line" parse alike.
                    token = token.TrimStart('-', '_');
                    if (token is "noecho" or "echo") continue;
                }
                tokens.Add(token);
            }
        }
        return tokens.ToArray();
    }

    // What one keystroke appends in Rhino's log. Lines with prompts or parentheses are
    // skipped; a line is kept only when every token is a known word, a number, a point
    // or an equals sign.
    public static string[] Echo(string delta, IEnumerable<string> vocabulary)
    {
        var known = new HashSet<string>(vocabulary, StringComparer.OrdinalIgnoreCase);
        var tokens = new List<string>();
        foreach (var raw in delta.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            // Prompt lines contain a colon or parentheses, so dropping them leaves only what was
            // typed.
            if (line.Length == 0 || line.Contains(':') || line.Contains('(') || line.Contains(')')) continue;
            var row = Parse(line);
            if (row.Length == 0) continue;
            if (row.All(t => t == "=" || known.Contains(t) || double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out _)
                || Regex.IsMatch(t, @"^w?-?[\d.]+,-?[\d.]+(?:,-?[\d.]+)?$")))
                tokens.AddRange(row);
        }
        return tokens.ToArray();
    }

    public static string Delta(string previous, string current)
    {
        // The usual case: the log only grew, so the delta is the appended suffix.
        if (current.StartsWith(previous, StringComparison.Ordinal)) return current[previous.Length..];
        // Inside a running command Rhino's log is its own history, so the command line's
        // longer text may never have been logged: find where it picks up after what we saw.
        var tail = previous.Length > 1024 ? previous[^1024..] : previous;
        if (tail.Length > 0) { var p = current.LastIndexOf(tail, StringComparison.Ordinal); if (p >= 0) return current[(p + tail.Length)..]; }
        // No overlap found, so nothing is reported rather than repeating old text.
        return "";
    }
}
