/*
 * Picks an overlay font from the given names. It ignores blanks and case-insensitive duplicates,
 * then returns the first preferred heavy face present, else the first name ending in " Bold", else
 * Arial.
 */
namespace CommandOverlay;
public static class OverlayFontChoice
{
    public static string Select(IEnumerable<string> names)
    {
        var available=names.Where(n=>!string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        string[] preferred={"Gotham Black","Arial Black","Helvetica Neue Bold","Helvetica Bold","Arial Bold"};
        foreach(string name in preferred) if(available.FirstOrDefault(n=>string.Equals(n,name,StringComparison.OrdinalIgnoreCase))is{} match)return match;
        return available.FirstOrDefault(n=>n.EndsWith(" Bold",StringComparison.OrdinalIgnoreCase))??"Arial";
    }
}
