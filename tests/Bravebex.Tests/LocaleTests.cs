/*
 * Checks that localization is complete in both directions: each culture's embedded JSON has every
 * English key, none blank, with the same placeholders, and each key the source code uses exists in
 * English. Used keys come from regular expressions run over the source of three folders plus keys
 * built from enum names, and one test pins exactly which strings that scanner picks out of a
 * sample.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Bravebex.Contracts;
using Bravebex.Core;

namespace Bravebex.Tests;

public class LocaleTests
{
    static readonly TextCatalog Catalog = new();

    [Fact]
    public void EveryCultureHasEveryEnglishKeyWithItsPlaceholders()
    {
        var missing = TextCatalog.Cultures.SelectMany(c =>
        {
            // Each culture's texts are embedded as Bravebex.Core.Localization.{culture}.json.
            using var s = typeof(TextCatalog).Assembly.GetManifestResourceStream($"Bravebex.Core.Localization.{c}.json")!;
            var texts = JsonSerializer.Deserialize<Dictionary<string, string>>(s)!;
            // Placeholders are compared as sorted lists, so "{1} of {0}" and "{0} of {1}" agree,
            // but a missing or extra placeholder fails.
            return Catalog.Keys.Where(k => !texts.TryGetValue(k, out var t) || t.Trim().Length == 0 || Placeholders(t) != Placeholders(Catalog.Get(k, "en"))).Select(k => $"{c}: {k}");
        }).ToList();
        Assert.True(missing.Count == 0, "Missing, empty or with other placeholders:\n" + string.Join("\n", missing));
    }

    [Fact]
    public void EveryKeyTheCodeUsesIsInEnglish()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Bravebex.slnx"))) root = root.Parent!;
        // The test must run from below the folder holding Bravebex.slnx, which the loop finds by
        // walking up from the output folder.
        var used = new SortedSet<string>(Built(), StringComparer.Ordinal);
        foreach (var file in new[] { "Bravebex.Desktop/src", "Bravebex.Core/src", "stubs/Coordinator" }.SelectMany(d => Directory.EnumerateFiles(Path.Combine(root.FullName, d), "*.cs", SearchOption.AllDirectories)))
            if (!Regex.IsMatch(file, @"[\\/](bin|obj)[\\/]")) used.UnionWith(Keys(File.ReadAllText(file)));
        var missing = used.Where(k => !Catalog.Keys.Contains(k)).ToList();
        Assert.True(missing.Count == 0, "Missing in en.json:\n" + string.Join("\n", missing));
    }

    /// <summary>
    /// In the sample, "Presence" is left out because it is followed by +, "BrowserFullLink" and
    /// "ErrorBrush" are not keys there, "N0" fails the key shape, the commented ui.T call is
    /// removed, and "ProfileUserName" is not a first argument.
    /// </summary>
    [Fact]
    public void KeysAreFoundInCallsButNotInOtherStrings() => Assert.Equal(["Busy", "Chosen", "Failed", "Link", "No", "Pick", "Saving", "Tip", "Title", "Yes", "Zed"], Keys("""
        ui.Label(busy ? "Busy" : "Presence" + p); ui.Column(grid, "BrowserFullLink", "Link", 4); // ui.T("Commented")
        SharingUi.Dialog(this, ui, "Title", panel, 540); ThemeManager.Get("ErrorBrush"); x.Text($"{ui.T(ok ? "Yes" : "No")} · {n.ToString("N0")}");
        job.Status = "Failed"; progress?.Report(new("Saving")); throw new ClientException(nameof(UiResources.Chosen)); new("pick", "Pick");
        Text(user.Name, 27, true, "#182838", "ProfileUserName"); T(e.Code ?? (e.Ok ? "Zed" : null));
        b.SetResourceReference(BackgroundProperty, "AccentBrush"); b.SetResourceReference(ToolTipProperty, "Tip");
        """).Order(StringComparer.Ordinal).ToArray());

    static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order());

    /// <summary>Keys the desktop builds from a prefix and an enum member's name.</summary>
    static IEnumerable<string> Built()
    {
        // Enum member names by type name from both assemblies; when two enums share a name, the
        // first one found wins.
        var enums = typeof(TextCatalog).Assembly.GetTypes().Concat(typeof(UserPresence).Assembly.GetTypes()).Where(t => t.IsEnum).DistinctBy(t => t.Name).ToDictionary(t => t.Name, Enum.GetNames);
        IEnumerable<string> Names(string type, string prefix = "") => enums.GetValueOrDefault(type, []).Select(n => prefix + n);
        // Bare member names for six enums, plus prefixed forms such as "Presence" + member, "Chat"
        // + member, "Conflict" + member and the three Theme keys; an enum that is not found adds
        // nothing.
        return new[] { "TransferOperation", "TransferState", "TransferTransport", "UserPresence", "ShareAudience", "SharePermission" }.SelectMany(t => Names(t))
            .Concat(Names("UserPresence", "Presence")).Concat(Names("ChatDeliveryState", "Chat")).Concat(Names("FileNameConflictAction", "Conflict"))
            .Concat(new[] { "System", "Light", "Dark" }.Select(n => "Theme" + n));
    }

    /// <summary>
    /// A key is a quoted literal that starts with a capital followed by a lowercase letter, so
    /// "Busy" counts but "N0" does not.
    /// </summary>
    const string Key = @"""([A-Z][a-z]\w*)""";
    /// <summary>
    /// Matches whole string literals and comments in one pass, so comment marks inside a string are
    /// left alone; Literal skips a string followed by +, which is only the prefix of a built key.
    /// </summary>
    static readonly Regex LiteralOrComment = new(@"@""(?:[^""]|"""")*""|""(?:[^""\\\n]|\\.)*""|//[^\n]*|/\*[\s\S]*?\*/"), Literal = new(Key + @"(?!\s*\+)"),
        FirstArgument = new(@"\b(?:Label|Button|Text|Check|AddTab|StatusCard|Stat|ProgressColumn|Report\(new)\("),
        AllArguments = new(@"\b(?:T|Translate|ClientException|ApiFailure|ApiError|TextCatalog\(\)\.Get)\("),
        // A status, error, reason or hint that the code hands on to be shown through T.
        Handed = new(@"\b(?:\w*Status\w*|ErrorCode|\w+Key|\w*Reason|\w*Hint|LastError|Code\(Exception \w+\))\s*(?:\{[^}]*\}\s*)?(?:=>?|is\b|switch\b)[^;]*");
    /// <summary>
    /// Patterns whose first group is the key itself: a key after leading plain arguments, a column
    /// key followed by a number, a text-like resource property, a UiResources member name, or a
    /// pair whose first part is a lowercase literal.
    /// </summary>
    static readonly Regex[] Single = [new(@"\b(?:Field|Dialog|Add|Number)\((?:\s*[\w.]+\s*,)*\s*" + Key + @"(?!\s*\+)"), new(@"\bColumn\([^;]*?" + Key + @"\s*,\s*[\d.]+\s*\)"),
        new(@"\bSetResourceReference\([\w.]*(?:ToolTip|Content|Header|Text|Title)Property\s*,\s*" + Key), new(@"\bUiResources\.(\w+)"), new(@"\(""[a-z]+"",\s*" + Key + @"\)")];

    static IEnumerable<string> Keys(string code)
    {
        // Comments are blanked and literals kept, so keys in commented-out code are not reported.
        var s = LiteralOrComment.Replace(code, m => m.Value[0] == '/' ? "" : m.Value);
        IEnumerable<string> In(string text) => Literal.Matches(text).Select(m => m.Groups[1].Value);
        return Single.SelectMany(r => r.Matches(s).Select(m => m.Groups[1].Value)).Concat(Handed.Matches(s).SelectMany(m => In(m.Value)))
            .Concat(FirstArgument.Matches(s).SelectMany(m => In(Arguments(s, m.Index + m.Length, true))))
            .Concat(AllArguments.Matches(s).SelectMany(m => In(Arguments(s, m.Index + m.Length, false)))).Distinct();
    }

    /// <summary>A call's arguments from <paramref name="start"/>, or only its first one.</summary>
    static string Arguments(string s, int start, bool first)
    {
        // Depth starts at 1 for the call's open bracket; for Label(a(b, c), d), asking for the
        // first argument returns "a(b, c)" because the inner comma lies at depth 2.
        var (end, depth) = (start, 1);
        for (; end < s.Length; end++)
            if ("([{".Contains(s[end])) depth++;
            else if (")]}".Contains(s[end]) && --depth == 0 || first && depth == 1 && s[end] == ',') break;
        return s[start..end];
    }
}
