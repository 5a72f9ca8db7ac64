/*
 * Checks the macro text tools and MacroResolver. Parse turns a script into lowercase tokens, Echo
 * filters command-line output, and Delta finds new log text. The resolver picks one catalog entry
 * from the command name, the typed inputs, the geometry, the toolbar binding and the display mode,
 * and returns null when candidates stay tied.
 */
using Xunit;

namespace CommandOverlay.Tests;

public class MacroTests
{
    /// <summary>
    /// MacroId is set equal to the icon id, so every test can tell entries apart by IconId alone.
    /// </summary>
    static MacroEntry Entry(string script, string icon, string label = "", bool toolbar = false) =>
        new() { Script = script, IconId = icon, Label = label, MacroId = icon, ToolbarBound = toolbar };

    [Fact]
    public void ParseDropsEchoModifiersNoEchoAndComments()
    {
        // The leading "!", "-" and "_" are stripped, as are _NoEcho and everything after ";" on a
        // line. Words are lowercased, and a new line ends a token.
        Assert.Equal(["line", "bothsides", "enter"], MacroSyntax.Parse("! _NoEcho -_Line _BothSides ; a note\n; a comment line\n_Enter"));
        // The "'" and "*" prefixes are also stripped. A quoted string stays one token, and "="
        // becomes a token of its own.
        Assert.Equal(["printtofile", "\"a b\"", "=", "x"], MacroSyntax.Parse("!'_*Printtofile \"a b\"=_X"));
    }

    [Fact]
    public void EchoKeepsOnlyLinesOfKnownWordsNumbersAndPoints()
    {
        var log = "Command: Line\n_BothSides\nStart of line ( BothSides ):\n10\n0,0,0\nw1.5,-2\nunknown\n_BothSides extra\n";
        // "Command: Line", the prompt and "_BothSides extra" are dropped because the whole line is
        // not a single known word, number or point. Points may carry a "w" prefix.
        Assert.Equal(["bothsides", "10", "0,0,0", "w1.5,-2"], MacroSyntax.Echo(log, ["line", "bothsides"]));
    }

    [Fact]
    public void DeltaFindsWhatFollowsWhenTheLogWasCut()
    {
        Assert.Equal("new", MacroSyntax.Delta("old", "oldnew"));
        var previous = string.Concat(Enumerable.Range(0, 400).Select(i => i + " "));
        // The new log starts halfway into the previous one, and only the text after the overlap is
        // returned.
        Assert.Equal("new", MacroSyntax.Delta(previous, previous[200..] + "new"));
        // With no overlap at all, nothing is treated as new.
        Assert.Equal("", MacroSyntax.Delta(previous, "unrelated"));
    }

    [Fact]
    public void AnExactMatchComesBeforeAPatternWithPause()
    {
        var resolver = new MacroResolver([Entry("_Move _Pause", "pattern"), Entry("_Move", "exact")]);
        // With no inputs, the exact script wins over the one with _Pause. Two typed values select
        // the pattern, and a word neither script contains selects nothing.
        Assert.Equal("exact", resolver.Resolve("Move", [], false).IconId);
        Assert.Equal("pattern", resolver.Resolve("Move", ["0,0,0", "5"], false).IconId);
        Assert.Null(resolver.Resolve("Move", ["copy"], false));
    }

    [Fact]
    public void GeometryAndToolbarNarrowCandidatesThatDisagree()
    {
        var resolver = new MacroResolver([Entry("_Join", "plain", "Join"), Entry("_Join", "mesh", "Join meshes")]);
        // Two Join entries tie, so Resolve returns nothing until the Mesh context picks one.
        // Default still returns "plain", with or without the Curve context.
        Assert.Null(resolver.Resolve("Join", [], false));
        Assert.Equal("mesh", resolver.Resolve("Join", [], false, "Mesh").IconId);
        Assert.Equal("plain", resolver.Default("Join", false).IconId);
        Assert.Equal("plain", resolver.Default("Join", false, "Curve").IconId);
        // A toolbar-bound entry breaks a tie that the plain entry cannot.
        Assert.Equal("bound", new MacroResolver([Entry("_Join", "plain"), Entry("_Join", "bound", toolbar: true)]).Resolve("Join", [], false).IconId);
    }

    [Fact]
    public void DefaultFallsBackToTheOnlyIconThenToNothing()
    {
        var resolver = new MacroResolver([Entry("_Circle _Pause _Diameter", "only")]);
        // A single entry is the default whatever its options are. With the flag set, no default is
        // given.
        Assert.Equal("only", resolver.Default("Circle", false).IconId);
        Assert.Null(resolver.Default("Circle", true));
        // Two different Arc entries leave no single default.
        Assert.Null(new MacroResolver([Entry("_Arc _A", "a"), Entry("_Arc _B", "b")]).Default("Arc", false));
    }

    [Fact]
    public void DisplayModeMatchesTheActiveViewportsModeIgnoringSpacesAndHyphens()
    {
        var resolver = new MacroResolver([Entry("-_SetDisplayMode _Viewport=_Active _Mode=_Shaded-Pen", "pen"),
            Entry("-_SetDisplayMode _Viewport=_All _Mode=_Ghosted", "all")]);
        // Modes are compared without case, spaces or hyphens. Only the _Viewport=_Active entry
        // counts, and the set flag gives nothing.
        Assert.Equal("pen", resolver.DisplayMode("shaded pen", false).IconId);
        Assert.Null(resolver.DisplayMode("Ghosted", false));
        Assert.Null(resolver.DisplayMode("Shaded Pen", true));
    }

    [Fact]
    public void ExactMacroMatchesOnlyEntriesWithTheSameRepeatFlag()
    {
        var resolver = new MacroResolver([Entry("_*Line", "repeat"), Entry("_Line", "once")]);
        // The "*" repeat prefix must match on both sides, while the "!" prefix is ignored. Resolve
        // without a macro picks the entry that does not repeat.
        Assert.Equal("repeat", resolver.ExactMacro("Line", "! _*Line", false).IconId);
        Assert.Equal("once", resolver.ExactMacro("Line", "_Line", false).IconId);
        Assert.Null(resolver.ExactMacro("Line", "_Circle", false));
        Assert.Equal("once", resolver.Resolve("Line", [], false).IconId);
    }

    [Fact]
    public void GeometryContextsPreferTheLabelOverTheToolbar()
    {
        // The label's "Mesh" wins over the toolbar's "SubD". When the label names no geometry the
        // toolbar's "Curve" is used, and "csurf" names none.
        Assert.Equal(["Mesh"], MacroResolver.GeometryContexts("Mesh faces", "SubD tools"));
        Assert.Equal(["Curve"], MacroResolver.GeometryContexts("Join", "Curve tools"));
        Assert.Empty(MacroResolver.GeometryContexts("Subdivide", "csurf"));
    }

    [Fact]
    public void ABlankCaptionIsInheritedOnlyFromTheSameScript()
    {
        // The double space still matches the single-spaced script, so the caption is inherited. A
        // different script gets nothing.
        var blank = Entry("_Line  _BothSides", "a");
        blank.InheritMissingCaption(Entry("_Line _BothSides", "b", "Both sides"));
        Assert.Equal("Both sides", blank.Label);
        var other = Entry("_Line", "a");
        other.InheritMissingCaption(Entry("_Line _BothSides", "b", "Both sides"));
        Assert.Equal("", other.Label);
    }
}
