/*
 * Checks the static helpers of TerminalCommands one at a time: command parsing, tokenizing, filter
 * parsing, profile matching, numeric ranges, wrapping, banners, identifiers, labels and paging.
 * Each test feeds fixed inputs and compares exact outputs, so a change in any helper's wording or
 * rules shows up here. Only the matching tests share state, through the read-only Profile
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GovernmentTerminal;
using Xunit;

public class TerminalCommandsTests
{
    [Fact]
    public void ParseMapsAliasesLowerCasesTheVerbAndKeepsTheArgumentsCaseWithoutQuotes()
    {
        // Outer spaces are trimmed and the quotes are removed, but the argument keeps its case,
        // while the alias "find" becomes the lower-case verb "search".
        var command = TerminalCommands.Parse("  FIND \"Ada Lind\"  ");
        Assert.Equal(("search", "Ada Lind"), (command.Verb, command.Argument));
        Assert.Equal(("sift", "Eyes Green"), (TerminalCommands.Parse("Filter Eyes Green").Verb, TerminalCommands.Parse("Filter Eyes Green").Argument));
        // Verbs are compared without regard to case, so "EXIT" and "HELP" map just as the
        // lower-case aliases do.
        Assert.Equal(new[] { "quit", "quit", "quit", "clear", "olddb", "help" },
            new[] { "q", "EXIT", "close", "cls", "vanilla", "HELP" }.Select(line => TerminalCommands.Parse(line).Verb));
        Assert.Equal("", TerminalCommands.Parse("help").Argument);
    }

    [Fact]
    public void TokenizeSplitsOnSpacesAndCommasAndKeepsQuotedValuesWhole()
    {
        // Curly quotes come out as straight quotes. Runs of commas and spaces give no empty
        // tokens, and an empty quoted pair stays as its own token.
        Assert.Equal(new[] { "eyes", "green", "job", "\"police officer\"", "name", "\"\"" },
            TerminalCommands.Tokenize("eyes green,  job “police officer” name \"\""));
        // An unclosed quote runs to the end of the line and is closed in the token.
        Assert.Equal(new[] { "job", "\"night watch\"" }, TerminalCommands.Tokenize("job \"night watch"));
    }

    [Fact]
    public void ParseFiltersJoinsValueWordsSkipsJoiningWordsAndRepeatedFieldWords()
    {
        // "shoes" becomes "shoe" and "job title" becomes "job". "and", "&" and commas are dropped,
        // and the quoted "job" after "name" is read as a value, not as a field.
        var filters = TerminalCommands.ParseFilters("hair dark brown and shoes 12 & job title \"police officer\", name \"job\"", out string error);
        Assert.Equal(new[] { ("hair", "dark brown"), ("shoe", "12"), ("job", "police officer"), ("name", "job") }, filters);
        Assert.Equal("", error);
    }

    /// <summary>
    /// The three cases are an unknown field, nothing but joining words, and a field word with no
    /// value after it. Each returns null with its own message.
    /// </summary>
    [Theory]
    [InlineData("colour red", "Unknown filter 'colour'.")]
    [InlineData("and", "No filters given.")]
    [InlineData("eyes green shoe", "Missing value for 'shoe'.")]
    public void ParseFiltersRefusesWhatItCannotReadAndSaysWhy(string argument, string reason)
    {
        Assert.Null(TerminalCommands.ParseFilters(argument, out string error));
        Assert.Equal(reason, error);
    }

    /// <summary>
    /// One profile that every case of MatchesReadsEachKindOfField tests against. Values are stored
    /// as text, numbers included.
    /// </summary>
    private static readonly Dictionary<string, string> Profile = new()
    {
        ["name"] = "Jean Moreau", ["first"] = "Jean", ["last"] = "Moreau", ["gender"] = "Non Binary", ["eyes"] = "Green",
        ["height"] = "182", ["heightclass"] = "Very Tall", ["shoe"] = "11", ["hair"] = "Brown", ["hairstyle"] = "Bald",
        ["glasses"] = "yes", ["facialhair"] = "no", ["salary"] = "30000", ["build"] = "Muscular", ["age"] = "45",
        ["blood"] = "O-", ["job"] = "Dock Worker", ["address"] = "7 Canal Street"
    };

    /// <summary>
    /// Money is accepted with commas, a currency word or sign, or as a range around 30000. Height
    /// accepts a number range or a word matched against the height class. "initials" must follow
    /// first-then-last order, so "mj" and "jmx" fail for Jean Moreau.
    /// </summary>
    [Theory]
    [InlineData("shoe", "11", true)]
    [InlineData("salary", "30,000 Crows", true)]
    [InlineData("salary", "¢r29,000-31,000", true)]
    [InlineData("salary", "31000", false)]
    [InlineData("salary", "crows", false)]
    [InlineData("height", "180-185", true)]
    [InlineData("height", "170", false)]
    [InlineData("height", "tall", true)]
    [InlineData("height", "medium", false)]
    [InlineData("gender", "nb", true)]
    [InlineData("gender", "non-binary", true)]
    [InlineData("gender", "m", false)]
    [InlineData("build", "large", true)]
    [InlineData("build", "slim", false)]
    [InlineData("hair", "brown none", true)]
    [InlineData("hair", "brown long", false)]
    [InlineData("glasses", "y", true)]
    [InlineData("facialhair", "none", true)]
    [InlineData("glasses", "maybe", false)]
    [InlineData("blood", "o", true)]
    [InlineData("blood", "O negative", true)]
    [InlineData("blood", "o+", false)]
    [InlineData("job", "dock", true)]
    [InlineData("initials", "m", true)]
    [InlineData("initials", "J.M.", true)]
    [InlineData("initials", "mj", false)]
    [InlineData("initials", "jmx", false)]
    [InlineData("eyes", "green", true)]
    public void MatchesReadsEachKindOfField(string field, string value, bool expected) =>
        Assert.Equal(expected, TerminalCommands.Matches(Profile, field, value));

    [Fact]
    public void MatchesNeverFindsAFieldTheProfileLeavesBlank()
    {
        // An empty string and a null value must both count as no match, even for a query that
        // would match a filled field.
        var blank = new Dictionary<string, string> { ["blood"] = "", ["age"] = null };
        Assert.False(TerminalCommands.Matches(blank, "blood", "o"));
        Assert.False(TerminalCommands.Matches(blank, "age", "30"));
    }

    /// <summary>
    /// A reversed range such as 30-20 still holds 25. "-5" is read as a negative number, not a
    /// range. A decimal such as 12.5 does not equal 12, and text or an empty value never matches.
    /// </summary>
    [Theory]
    [InlineData("40", ">=40", true)]
    [InlineData("40", ">40", false)]
    [InlineData("40", "<=40", true)]
    [InlineData("40", "<40", false)]
    [InlineData("25", "30-20", true)]
    [InlineData("31", "20 - 30", false)]
    [InlineData("-5", "-5", true)]
    [InlineData("12.5", "12", false)]
    [InlineData("12", "twelve", false)]
    [InlineData("", "0", false)]
    public void NumberMatchesComparesRangesAndExactNumbers(string actual, string query, bool expected) =>
        Assert.Equal(expected, TerminalCommands.NumberMatches(actual, query));

    [Fact]
    public void WrapCutsAtTheLastSpaceWithinTheWidthAndHardCutsLongWords()
    {
        // "hello world" is 11 characters, over the width of 10, so the cut falls at the space
        // after "hello".
        Assert.Equal(new[] { "hello", "world foo" }, TerminalCommands.Wrap("hello world foo", 10));
        // A word longer than the width is cut hard at 10. "\r\n" and "\n" each end a line, so the
        // second gives an empty line, and the tab turns into four spaces.
        Assert.Equal(new[] { "abcdefghij", "klm", "", "    x" }, TerminalCommands.Wrap("abcdefghijklm\r\n\n\tx", 10));
        // ToList is needed because the width check only fires once the result is enumerated.
        Assert.Throws<ArgumentOutOfRangeException>(() => TerminalCommands.Wrap("x", 0).ToList());
    }

    [Fact]
    public void BannerPutsTheCityBesideTheTitleOnlyWhenBothFit()
    {
        Assert.Equal(new[] { "GOVERNMENT DATABASE" }, TerminalCommands.Banner("  "));
        Assert.Equal(new[] { "PORT HOLLOW GOVERNMENT DATABASE" }, TerminalCommands.Banner(" Port Hollow "));
        // 27 letters plus a space plus the 19-character title make 47, too wide for one line, so
        // the upper-cased city moves to a line of its own. With 26 letters the total is 46, which
        // still fits.
        Assert.Equal(new[] { new string('X', 27), "GOVERNMENT DATABASE" }, TerminalCommands.Banner(new string('x', 27)));
        Assert.Single(TerminalCommands.Banner(new string('x', 26)));
    }

    /// <summary>
    /// 0 to 25 give one letter and 26 to 701 give two. For example, 52 minus 26 is 26, which is
    /// first letter 1 (B) and second letter 0 (A). Past 701 the plain number is printed, and a
    /// negative value gives "Unknown".
    /// </summary>
    [Theory]
    [InlineData(-1, "Unknown")]
    [InlineData(0, "A")]
    [InlineData(25, "Z")]
    [InlineData(26, "AA")]
    [InlineData(51, "AZ")]
    [InlineData(52, "BA")]
    [InlineData(701, "ZZ")]
    [InlineData(702, "702")]
    public void PrintIdentifierGoesFromLettersToLetterPairsToTheNumber(int loop, string expected) =>
        Assert.Equal(expected, TerminalCommands.PrintIdentifier(loop));

    [Fact]
    public void LabelSpacesCamelCaseAndCutsASuffixOnlyWhenSomethingRemains()
    {
        Assert.Equal("Dark Brown", TerminalCommands.Label("darkBrown"));
        Assert.Equal("Green", TerminalCommands.Label("greenEyes", "Eyes"));
        Assert.Equal("Eyes", TerminalCommands.Label("eyes", "Eyes"));
        // A single lower-case letter in front of a capital is dropped.
        Assert.Equal("Tall", TerminalCommands.Label("hTall"));
        Assert.Equal("ABneg", TerminalCommands.Label("ABneg"));
    }

    [Fact]
    public void AutoOpenIndexOpensTheOnlyNameOrTheOneExactMatch()
    {
        Assert.Equal(0, TerminalCommands.AutoOpenIndex(new[] { "Tomas Okafor" }, "oka"));
        // A trimmed, case-blind exact match opens that entry. Two equal exact matches, or several
        // partial ones, open none.
        Assert.Equal(1, TerminalCommands.AutoOpenIndex(new[] { "Ada Lindqvist", " Ada Lind " }, "ADA LIND"));
        Assert.Equal(-1, TerminalCommands.AutoOpenIndex(new[] { "Ada Lind", "Ada Lind" }, "ada lind"));
        Assert.Equal(-1, TerminalCommands.AutoOpenIndex(new[] { "Jean Moreau", "Claire Moreau" }, "moreau"));
    }

    [Fact]
    public void PagesAreNeverFewerThanOne()
    {
        Assert.Equal(1, TerminalCommands.ListingPages(0, 11));
        Assert.Equal(2, TerminalCommands.ListingPages(15, 11));
        // With a page size of zero the result is 3, not 1.
        Assert.Equal(3, TerminalCommands.ListingPages(3, 0));
        Assert.Equal(1, TerminalCommands.PageCount(0));
        Assert.Equal(1, TerminalCommands.PageCount(10));
        Assert.Equal(2, TerminalCommands.PageCount(11));
    }
}
