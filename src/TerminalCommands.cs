/*
 * Text rules for the database terminal: command parsing and aliases, the banner, auto-open choice,
 * print identifiers, label formatting, the SIFT filter language and its matching, paging and word
 * wrap, plus the HELP and SIFTHELP texts. A SIFT argument goes through Tokenize into ParseFilters,
 * which uses FilterFields to turn words into canonical (field, value) pairs. Each pair is then
 * tested against a profile dictionary with Matches, which relies on NumberMatches, WordsMatch and
 * Squash. Page counts round up and never fall below one: 25 entries at 12 lines give (25 + 11) /
 * 12 = 3 pages, and 0 entries still give 1. No method keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GovernmentTerminal;

/// <summary>Game independent command, help and pagination rules for the database terminal.</summary>
public static class TerminalCommands
{
    /// <summary>The terminal only replaces the Government Database.</summary>
    public static bool ReplacesPool(int pool) => pool == 0;
    public const int MaximumCommandLength = 120;
    public const int ResultsPerPage = 10;
    /// <summary>
    /// Character width of a terminal line; Banner joins the city and title on one line only when
    /// both fit in it.
    /// </summary>
    public const int Columns = 46;
    public const int Rows = 15;
    public const int VisibleLines = 12;
    public const int ListingLines = 12;
    public const int MaximumListingLines = 21;

    /// <summary>How many pages a listing needs on screen.</summary>
    public static int ListingPages(int count, int lines) => Math.Max(1, (count + Math.Max(1, lines) - 1) / Math.Max(1, lines));

    /// <summary>City line (if any) plus the title, already fitted to the terminal width.</summary>
    public static IEnumerable<string> Banner(string city, string title = "GOVERNMENT DATABASE")
    {
        string place = (city ?? string.Empty).Trim();
        if (place.Length == 0) { yield return title; yield break; }
        place = place.ToUpperInvariant();
        // GOVERNMENT DATABASE is 19 characters, so with the separating space a city of up to 26
        // characters shares its line, and a longer one goes on a line of its own above the title.
        if (place.Length + 1 + title.Length <= Columns) yield return place + " " + title;
        else { yield return place; yield return title; }
    }
    /// <summary>Splits a command line while leaving only the argument available to handlers.</summary>
    public static TerminalCommand Parse(string line)
    {
        line = (line ?? string.Empty).Trim();
        TerminalCommand command;
        // Only the first space splits. The rest, trimmed and stripped of surrounding double
        // quotes, is the argument, so sift eyes green gives verb sift and argument eyes green, and
        // an empty line gives two empty strings.
        int separator = line.IndexOf(' ');
        if (separator < 0) command = new TerminalCommand(line.ToLowerInvariant(), string.Empty);
        else command = new TerminalCommand(line.Substring(0, separator).ToLowerInvariant(), line.Substring(separator + 1).Trim().Trim('\"'));

        // Aliases are folded into one verb here so handlers only check canonical names: find
        // becomes search, and q, exit and close all become quit.
        command.Verb = command.Verb switch { "find" => "search", "filter" => "sift", "close" => "quit", "exit" => "quit", "q" => "quit", "cls" => "clear", "vanilla" => "olddb", _ => command.Verb };
        return command;
    }

    /// <summary>Index of the record to open directly: the only name, or the one exact match; otherwise -1.</summary>
    public static int AutoOpenIndex(IReadOnlyList<string> names, string query)
    {
        // A single result opens whatever the query was. With several, exactly one trimmed,
        // case-insensitive match must exist, and a second exact match gives -1. An empty list also
        // gives -1.
        if (names.Count == 1) return 0;
        int found = -1;
        for (int i = 0; i < names.Count; i++)
            if (string.Equals(names[i].Trim(), query.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                if (found >= 0) return -1;
                found = i;
            }
        return found;
    }

    /// <summary>Alphabetic loop letters: A to Z, then AA to ZZ, then the plain number.</summary>
    public static string PrintIdentifier(int loop)
    {
        if (loop < 0) return "Unknown";
        if (loop < 26) return ((char)('A' + loop)).ToString();
        // From 26 on, two letters are used: 26 is AA, 27 is AB, 52 is BA and 701 is ZZ. From 702
        // the first letter's index passes 25, and the number itself is returned.
        int extended = loop - 26, second = extended / 26;
        return second <= 25 ? $"{(char)('A' + second)}{(char)('A' + extended % 26)}" : loop.ToString();
    }

    /// <summary>Turns the game's enum-backed blood codes into ordinary dossier text.</summary>
    public static string BloodType(string value) => value switch
    {
        "Apos" => "A+", "Aneg" => "A-", "Bpos" => "B+", "Bneg" => "B-",
        "ABpos" => "AB+", "ABneg" => "AB-", "Opos" => "O+", "Oneg" => "O-",
        _ => "Unknown"
    };

    /// <summary>Converts internal camel-case labels into row text.</summary>
    public static string Label(string value, string suffix = "")
    {
        // The suffix is cut only when the value is longer than it, so a value equal to the suffix
        // is kept whole; hBlondeHair with suffix Hair ends as Blonde.
        if (suffix.Length > 0 && value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && value.Length > suffix.Length)
            value = value[..^suffix.Length];
        // A leading lower-case "h" before an upper-case letter is dropped.
        if (value.Length > 1 && value[0] == 'h' && char.IsUpper(value[1])) value = value[1..];
        var text = new StringBuilder();
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // A space goes before each upper-case letter that follows a non-upper one, and each
            // word's first letter is upper-cased: lightBrown becomes Light Brown, while a run such
            // as ABC stays together.
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(value[i - 1])) text.Append(' ');
            text.Append(text.Length == 0 || text[^1] == ' ' ? char.ToUpperInvariant(c) : c);
        }
        return text.ToString();
    }

    /// <summary>Splits Sift's criteria while preserving quoted values.</summary>
    public static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var sb = new StringBuilder();
        // wasQuoted marks a token that came from quotes, so Flush puts the quotes back around it
        // and still emits an empty pair "" as a token.
        bool inQuotes = false, wasQuoted = false;
        void Flush()
        {
            if (sb.Length > 0 || wasQuoted) tokens.Add(wasQuoted ? "\"" + sb + "\"" : sb.ToString());
            sb.Clear(); wasQuoted = false;
        }
        foreach (char character in text ?? "")
        {
            // Straight and curly quotes all toggle quoting. An opening quote ends the pending
            // token, but a closing one does not, so text right after it joins the same quoted
            // token. An unclosed quote runs to the end of the text.
            if (character == '"' || character == '“' || character == '”') { if (!inQuotes) { Flush(); inQuotes = true; wasQuoted = true; } else inQuotes = false; continue; }
            // Outside quotes, spaces and commas both separate, and runs of them make no empty
            // tokens: eyes green, shoe 12 gives eyes, green, shoe and 12.
            if (!inQuotes && (character == ' ' || character == ',')) { Flush(); continue; }
            sb.Append(character);
        }
        Flush();
        return tokens;
    }

    /// <summary>Canonical profile field names a filter can be written as.</summary>
    public static readonly IReadOnlyDictionary<string, string> FilterFields = new Dictionary<string, string>
    {
        ["eyes"]="eyes", ["eye"]="eyes",
        ["shoe"]="shoe", ["shoes"]="shoe",
        ["blood"]="blood",
        ["gender"]="gender", ["sex"]="gender",
        ["height"]="height", ["hair"]="hair", ["build"]="build",
        ["age"]="age",
        ["job"]="job", ["work"]="job",
        ["address"]="address", ["home"]="address",
        ["name"]="name",
        ["initial"]="initials", ["initials"]="initials",
        ["bloodtype"]="blood", ["title"]="job", ["jobtitle"]="job",
        ["glasses"]="glasses", ["facialhair"]="facialhair", ["beard"]="facialhair",
        ["salary"]="salary", ["pay"]="salary"
    };

    /// <summary>
    /// Turns the words after SIFT into (field, value) pairs. Returns null when the
    /// filter cannot be read, with a reason in <paramref name="error"/>.
    /// </summary>
    public static List<(string, string)> ParseFilters(string argument, out string error)
    {
        error = "";
        var filters = new List<(string field, string value)>();
        foreach (string raw in Tokenize(argument ?? ""))
        {
            // Quoting forces a token to be a value, so a quoted word that is also a field name,
            // such as "home", is not read as a field.
            bool quoted = raw.StartsWith("\"");
            string token = quoted ? raw.Trim('"') : raw;
            string lower = token.ToLowerInvariant();
            if (!quoted && FilterFields.TryGetValue(lower, out string field))
            {
                // A field word opens a new filter, unless it repeats the field of a filter still waiting for its value.
                if (filters.Count > 0 && filters[^1].Item1 == field && filters[^1].Item2.Length == 0) continue;
                filters.Add((field, ""));
            }
            else if (token.Length > 0)
            {
                // And and & are skipped as connectors, even when quoted.
                if (lower == "and" || lower == "&") continue;
                if (filters.Count == 0) { error = $"Unknown filter '{token}'."; return null; }
                var last = filters[^1];
                // Further value words are appended with a space, so hair short brown gives (hair,
                // short brown).
                filters[^1] = (last.Item1, last.Item2.Length == 0 ? token : last.Item2 + " " + token);
            }
        }
        if (filters.Count == 0) { error = "No filters given."; return null; }
        // A field word with nothing after it rejects the whole filter, so sift eyes green shoe
        // fails on shoe.
        foreach (var pair in filters) if (pair.Item2.Length == 0) { error = $"Missing value for '{pair.Item1}'."; return null; }
        return filters;
    }

    /// <summary>Does a profile's field hold a given filter value?</summary>
    public static bool Matches(IReadOnlyDictionary<string, string> profile, string field, string value)
    {
        // A missing key or a null value reads as an empty string, which fails every numeric test.
        string Get(string key)
        {
            return profile.TryGetValue(key, out string got) && got != null ? got : "";
        }
        switch (field)
        {
            case "shoe":
            case "age":
                return NumberMatches(Get(field).Replace(",", ""), value.Replace(",", ""));
            case "salary":
                // Commas and the currency word are removed first, so 30,000 crows becomes 30000;
                // NumberMatches drops any remaining spaces.
                return NumberMatches(Get(field).Replace(",", ""), value.Replace(",", "").Replace("¢r", "", StringComparison.OrdinalIgnoreCase).Replace("crows", "", StringComparison.OrdinalIgnoreCase).Trim());
            case "height":
                // A number is matched first; otherwise the height class is checked.
                if (NumberMatches(Get("height"), value)) return true;
                // A numeric query that failed the number test is a miss; only words such as tall
                // or medium fall through to the height class.
                if (IsNumeric(value)) return false;
                string heightNeed = value.ToLowerInvariant().Trim();
                if (heightNeed == "medium" || heightNeed == "average" || heightNeed == "avg") heightNeed = "average";
                return WordsMatch(Get("heightclass"), heightNeed);
            case "gender":
            {
                string want = Squash(value), have = Squash(Get("gender"));
                // Hyphens are ignored on both sides and short forms expand, so m matches male and
                // non-binary matches nonbinary.
                string norm = want.Replace("-", "") switch { "m" => "male", "f" => "female", "nb" or "n" or "enby" or "nonbinary" => "nonbinary", var x => x };
                return have.Replace("-", "") == norm;
            }
            case "build":
            {
                string need = value.ToLowerInvariant().Trim();
                string have = Get("build").ToLowerInvariant();
                // Large, big and heavy each accept both overweight and muscular; thin and slim
                // mean skinny and medium means average. Otherwise the whole build text must equal
                // the query.
                if (need == "large" || need == "big" || need == "heavy") return have == "overweight" || have == "muscular";
                if (need == "thin" || need == "slim") need = "skinny";
                if (need == "medium") need = "average";
                return have == need;
            }
            case "hair":
            {
                // Every query word must appear among the words of hair colour and hairstyle
                // together, so short brown needs both; none, no, nohair and shaved stand for bald.
                var words = (Get("hair") + " " + Get("hairstyle")).ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return value.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => w == "none" || w == "nohair" || w == "no" || w == "shaved" ? "bald" : w)
                    .All(words.Contains);
            }
            case "glasses":
            case "facialhair":
            {
                string word = value.ToLowerInvariant().Trim();
                bool? want = word is "yes" or "y" or "true" ? true : word is "no" or "n" or "none" or "false" ? false : null;
                // Only yes, y, true, no, n, none and false are understood, and any other word
                // gives no match. The profile counts as having the feature only when it holds
                // exactly yes.
                return want != null && (Get(field) == "yes") == want.Value;
            }
            case "blood":
            {
                // positive and negative are replaced before pos and neg so the longer words are
                // not cut apart: A positive becomes a+. A query without a sign ignores the
                // profile's sign, so a matches a+ and a-, while ab+ trimmed to ab does not equal
                // a.
                string need = Squash(value.ToLowerInvariant().Replace("positive", "+").Replace("negative", "-").Replace("pos", "+").Replace("neg", "-"));
                string have = Squash(Get("blood"));
                if (have.Length == 0) return false;
                return need.EndsWith("+") || need.EndsWith("-") ? have == need : have.TrimEnd('+', '-') == need;
            }
            case "name":
            case "job":
            case "address":
                // Case-insensitive substring test, so job police matches police officer.
                return Get(field).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            case "initials":
            {
                string needInitials = Squash(value).Replace(".", "");
                string first = Squash(Get("first"));
                string last = Squash(Get("last"));
                // One letter matches the start of either the first or the last name. Two letters
                // need the first and last name in that order, with J.S. reduced to js. Any other
                // length, including empty, gives no match.
                if (needInitials.Length == 1) return first.StartsWith(needInitials) || last.StartsWith(needInitials);
                if (needInitials.Length == 2 && first.StartsWith(needInitials.Substring(0, 1))) return last.StartsWith(needInitials.Substring(1));
                return false;
            }
            default:
                // Other fields, such as eyes, need every query word to appear as a word of the
                // profile value, in any order.
                return WordsMatch(Get(field), value);
        }
    }

    /// <summary>Lower-case text without spaces.</summary>
    static string Squash(string s) => s.Replace(" ", "").ToLowerInvariant();

    /// <summary>True for a number, a range (20-30), or a comparison (>40, &lt;20, >=18).</summary>
    static bool IsNumeric(string s) => double.TryParse(s.Trim().TrimStart('<', '>', '='), NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                                       || (s.Contains('-') && s.Split('-').All(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _)));

    /// <summary>Every word of the value appears in the label, in any order.</summary>
    static bool WordsMatch(string label, string value)
    {
        string[] words = label.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return value.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => words.Contains(w));
    }

    /// <summary>Numeric filter: a plain number, a range (20-30), or a comparison (>40, &lt;20, >=18).</summary>
    public static bool NumberMatches(string actual, string query)
    {
        var inv = CultureInfo.InvariantCulture; var style = NumberStyles.Float;
        // A profile value that is not a number never matches.
        if (!double.TryParse(actual, style, inv, out double have)) return false;
        query = query.Replace(" ", "");
        bool Parse(string s, out double n) => double.TryParse(s, style, inv, out n);
        // >= and <= are tested first, so >=18 is read as at least 18, with 18 itself included.
        if (query.StartsWith(">=") && Parse(query[2..], out double ge)) return have >= ge;
        if (query.StartsWith("<=") && Parse(query[2..], out double le)) return have <= le;
        if (query.StartsWith(">") && Parse(query[1..], out double gt)) return have > gt;
        if (query.StartsWith("<") && Parse(query[1..], out double lt)) return have < lt;
        // The dash search starts at index 1 so a leading minus is a sign. -5 is an exact value,
        // 20-30 is a range, and reversed bounds such as 30-20 work through Min and Max.
        int dash = query.Length > 1 ? query.IndexOf('-', 1) : -1;
        if (dash > 0 && Parse(query[..dash], out double a) && Parse(query[(dash + 1)..], out double b)) return have >= Math.Min(a, b) && have <= Math.Max(a, b);
        // An exact match allows a difference under 0.01, so 12 matches 12.005.
        return Parse(query, out double exact) && Math.Abs(have - exact) < 0.01;
    }

    /// <summary>Page count for display rows such as ten results per page.</summary>
    public static int PageCount(int count) => Math.Max(1, (count + ResultsPerPage - 1) / ResultsPerPage);

    /// <summary>Wraps existing lines at spaces without splitting words.</summary>
    public static IEnumerable<string> Wrap(string text, int width)
    {
        if (width < 1) throw new ArgumentOutOfRangeException(nameof(width));
        // Carriage returns are dropped, tabs become four spaces, and each existing line is wrapped
        // on its own, so an empty line yields one empty string.
        foreach (string source in text.Replace("\r", "").Replace("\t", "    ").Split('\n'))
        {
            string remainder = source;
            while (remainder.Length > width)
            {
                // Searches back from the last position that fits for a space; with none after the
                // first character, the line is cut hard at width. With width 5, ab cdefg gives ab
                // and cdefg, and TrimStart removes the space.
                int cut = remainder.LastIndexOf(' ', width - 1, width);
                if (cut < 1) cut = width;
                yield return remainder.Substring(0, cut);
                remainder = remainder[cut..].TrimStart();
            }
            yield return remainder;
        }
    }

    /// <summary>HELP command lines.</summary>
    public static readonly string[] Help =
    {
        "HELP          List commands",
        "SEARCH <name> Citizen data",
        "SHOWALL       All citizens A-Z",
        "SIFT <clues>  e.g. sift eyes green shoe 12",
        "SIFTHELP      Sift filter list",
        "OPEN <n>      Open a record",
        "PRINT         Prints the record",
        "NEXT/PREV     Page results",
        "CLEAR/CLS     Clear screen",
        "QUIT/Q        Close database",
        "OLDDB/F8      Original window"
    };

    /// <summary>SIFTHELP lines — every field name Sift understands.</summary>
    public static readonly string[] SiftHelp =
    {
        "SIFT <filter> <value> [filter value ...]",
        "age         30",
        "gender      m / f / nb",
        "height      tall / medium / short",
        "build       skinny / average / large",
        "hair        bald / short / long; brown",
        "eyes        blue / green / brown ...",
        "shoe        12",
        "glasses     yes / no",
        "facialhair  yes / no",
        "bloodtype   a / a+ / o ...",
        "job title   \"police officer\"",
        "salary      30000 Crows (\u00a2r)",
        "Numbers: 12 / 20-30 / >40 ",
        "Combine: SIFT eyes green, shoes 12"
    };
}
