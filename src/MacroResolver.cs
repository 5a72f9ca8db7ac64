/*
 * Indexes macro entries by family and lowercase first token, then picks one entry for a typed
 * command and its inputs. The constructor parses every script and derives geometry contexts once;
 * Candidates looks up a group, ForGeometry narrows it by object type, and UniqueIcon accepts a
 * result only when the survivors share one icon key. Resolve prefers exact token sequences over
 * pause-aware patterns, and Default adds a bare-command fallback.
 */
using System.Text.RegularExpressions;

namespace CommandOverlay;

public sealed class MacroResolver {
  /// <summary>
  /// Keyed as Family + "|" + lowercase command, for example "Modern|move".
  /// </summary>
  private readonly Dictionary<string, List<MacroEntry>> groups;
  public IReadOnlyList<MacroEntry> Entries { get; }
  public MacroResolver(IEnumerable<MacroEntry> entries) {
    Entries = entries.ToArray();
    foreach (var entry in Entries) {
      entry.Tokens = MacroSyntax.Parse(entry.Script);
      if (entry.Tokens.Length > 0) entry.Command = entry.Tokens[0];
      entry.Contexts = GeometryContexts(entry.Label, entry.ContextText);
      // An empty label detects nothing, so this call takes its contexts from ArtworkContext alone.
      if (entry.Contexts.Length == 0) entry.Contexts = GeometryContexts("", entry.ArtworkContext);
    }
    // Grouping must follow the loop because the key reads the Command set above.
    groups = Entries.GroupBy(e => e.Family + "|" + e.Command.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.ToList());
  }
  public IReadOnlyList<MacroEntry> Candidates(string command, bool modern) =>
    groups.TryGetValue((modern ? "Modern" : "Classic") + "|" + command.ToLowerInvariant(), out var result) ? result : Array.Empty<MacroEntry>();
  public IEnumerable<string> Vocabulary(string command, bool modern) =>
    Candidates(command, modern).SelectMany(e => e.Tokens).Where(t => t != "pause" && t != "multipause");
  /// <summary>
  /// Dropping enter tokens makes "move enter" compare equal to "move".
  /// </summary>
  private static string[] Comparable(IEnumerable<string> tokens) => tokens.Where(t => t != "enter" && t != "enterend").ToArray();
  public MacroEntry Resolve(string command, IEnumerable<string> input, bool modern, string geometry = null) {
    var observed = Comparable(new[] { command.ToLowerInvariant() }.Concat(input));
    var candidates = ForGeometry(Candidates(command, modern), geometry).Where(e => !e.Repeats).ToArray();
    var exact = candidates.Where(e => !e.Repeats && Comparable(e.Tokens).SequenceEqual(observed)).ToArray();
    // Exact sequences win outright, so a pattern match is tried only when none exist.
    if (exact.Length > 0) return UniqueIcon(ForGeometry(exact, geometry));
    return UniqueIcon(ForGeometry(candidates.Where(e => PatternMatches(Comparable(e.Tokens), observed)), geometry));
  }
  public MacroEntry Default(string command, bool modern, string geometry = null) {
    var all = Candidates(command, modern);
    var geometric = ForGeometry(all, geometry).ToArray();
    // Fallback order: an entry whose whole script is the bare command, then any single-icon
    // geometric candidate, then bare-command entries ranked by a label that equals the command
    // once spaces are removed, then by library and macro ids.
    return Resolve(command, Array.Empty<string>(), modern, geometry) ?? UniqueIcon(geometric) ??
      geometric.Concat(all.Where(e => e.Contexts.Length == 0)).Distinct()
      .Where(e => !e.Repeats && Comparable(e.Tokens).SequenceEqual(new[] { command.ToLowerInvariant() }))
      .OrderBy(e => e.Label.Replace(" ", "").Equals(command, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
      .ThenBy(e => e.LibraryId, StringComparer.Ordinal).ThenBy(e => e.MacroId, StringComparer.Ordinal).FirstOrDefault();
  }
  public MacroEntry ExactMacro(string command, string macro, bool modern, string geometry = null) {
    var tokens = MacroSyntax.Parse(macro);
    if (tokens.Length == 0 || tokens[0] != command.ToLowerInvariant()) return null;
    var matches = Candidates(command, modern).Where(e => e.Tokens.SequenceEqual(tokens) &&
      e.Repeats == Regex.IsMatch(macro, @"(?:^|\s)[!'_#%-]*\*"));
    return UniqueIcon(ForGeometry(matches, geometry));
  }
  public MacroEntry DisplayMode(string mode, bool modern) {
    // Spaces and hyphens are removed and case is folded, so "X-Ray" becomes "xray", matching the
    // form Assignment returns.
    var target = mode.Replace(" ", "").Replace("-", "").ToLowerInvariant();
    return UniqueIcon(Entries.Where(e => e.Family == (modern ? "Modern" : "Classic") &&
      Assignment(e.Tokens, "mode") == target && Assignment(e.Tokens, "viewport") == "active"));
  }
  private static string Assignment(string[] tokens, string key) {
    // The bound keeps a value token after the "="; the first matching key wins, and null means the
    // key is absent.
    for (int index = 0; index + 2 < tokens.Length; index++)
      if (tokens[index] == key && tokens[index + 1] == "=")
        return tokens[index + 2].Trim('"').Replace(" ", "").Replace("-", "").ToLowerInvariant();
    return null;
  }
  // Whole-word Rhino terms avoid false positives like "csurf"/"subdivide" while
  // covering both component nouns ("mesh faces") and object nouns ("mesh").
  public static string[] GeometryContexts(string label, string toolbar) {
    string[] Detect(string text) {
      var result = new List<string>();
      if (Regex.IsMatch(text, @"\bsubd\b", RegexOptions.IgnoreCase)) result.Add("SubD");
      if (Regex.IsMatch(text, @"\bmesh(?:es)?\b", RegexOptions.IgnoreCase)) result.Add("Mesh");
      if (Regex.IsMatch(text,
        @"\b(?:brep|surface|surfaces|solid|solids|polysurface|polysrf|srf)\b",
        RegexOptions.IgnoreCase)) result.Add("Brep");
      if (Regex.IsMatch(text, @"\bcurves?\b", RegexOptions.IgnoreCase)) result.Add("Curve");
      return result.ToArray();
    }
    var own = Detect(label);
    return own.Length == 0 ? Detect(toolbar) : own;
  }
  private static IEnumerable<MacroEntry> ForGeometry(IEnumerable<MacroEntry> source, string geometry) {
    var all = source.ToArray();
    if (string.IsNullOrEmpty(geometry)) return all;
    // Context names match case-sensitively against the fixed names Detect adds.
    var selected = all.Where(e => e.Contexts.Contains(geometry)).ToArray();
    // If no variant is specific to this object, keep every candidate.
    return selected.Length > 0 ? selected : all;
  }
  private static MacroEntry UniqueIcon(IEnumerable<MacroEntry> source) {
    var all = source.ToArray();
    // Toolbar-bound entries take precedence; only when no toolbar button
    // produced a candidate are the others considered.
    if (all.Any(e => e.ToolbarBound)) all = all.Where(e => e.ToolbarBound).ToArray();
    // Null covers both no candidates and candidates with differing icons, which leaves the choice
    // ambiguous.
    if (all.Length == 0 || all.Select(e => e.IconKey).Distinct().Count() != 1) return null;
    // Labelled entries come first, then the shortest script, then the shortest label.
    return all.OrderBy(e => string.IsNullOrWhiteSpace(e.Label) ? 1 : 0)
      .ThenBy(e => e.Script.Length).ThenBy(e => e.Label.Length).First();
  }
  private static bool PatternMatches(string[] pattern, string[] observed) {
    int pi = 0, oi = 0;
    while (pi < pattern.Length && oi < observed.Length) {
      if (pattern[pi] is "pause" or "multipause") {
        pi++;
        // A pause absorbs zero or more coordinate-like tokens. For pattern [move, pause, pause]
        // and observed [move, "0,0", "5"], the first pause absorbs both values, and the trailing
        // pause is skipped below.
        while (oi < observed.Length && (observed[oi].Contains(',') || double.TryParse(observed[oi], System.Globalization.NumberStyles.Float,
          System.Globalization.CultureInfo.InvariantCulture, out _))) oi++;
      } else if (pattern[pi] == observed[oi]) {
        pi++; oi++;
      } else return false;
    }
    while (pi < pattern.Length && pattern[pi] is "pause" or "multipause") pi++;
    // A match requires both sequences to be fully consumed, so extra observed tokens fail.
    return pi == pattern.Length && oi == observed.Length;
  }
}
