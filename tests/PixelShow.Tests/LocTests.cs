/*
 * Checks that Loc translates table entries and numbered patterns only while English is chosen, and
 * passes unknown text through unchanged.
 */
namespace PixelShow.Tests;

public class LocTests
{
    [Fact]
    public void EnglishTranslatesTableEntriesAndPatterns()
    {
        Loc.Init("en");
        // Loc holds the language as shared state, so the finally block puts Dutch back even when
        // an assertion fails.
        try
        {
            Assert.Equal("Colour", Loc.T("Kleur"));
            Assert.Equal("Connection: 2 of 3 connected", Loc.T("Verbinding: 2 van 3 verbonden"));
            Assert.Equal("iets onbekends", Loc.T("iets onbekends"));
        }
        finally { Loc.Init("nl"); }
        Assert.Equal("Kleur", Loc.T("Kleur"));
    }
}
