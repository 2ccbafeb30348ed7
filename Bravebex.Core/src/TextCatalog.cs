using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Bravebex.Core;
/// <summary>Loads the supported locales from compiled JSON resources.</summary>
public sealed class TextCatalog {
    /// <summary>
    /// Outer key is a culture code, inner maps a phrase key to its text.
    /// </summary>
    private readonly Dictionary<string,Dictionary<string,string>> texts;
    /// <summary>The supported cultures; <c>en</c> is the mandatory fallback culture.</summary>
    public static readonly string[] Cultures = ["ru", "en", "de", "fr", "es"];
    public TextCatalog() {
        // Every listed culture is loaded eagerly, so one missing resource fails construction
        // rather than a later lookup.
        texts = Cultures.ToDictionary(c=>c,c=>{
            using var s = typeof(TextCatalog).Assembly.GetManifestResourceStream($"Bravebex.Core.Localization.{c}.json")
                ?? throw new InvalidOperationException($"Missing translation: {c}");
            // A JSON null document yields null here and only fails on first lookup.
            return JsonSerializer.Deserialize<Dictionary<string,string>>(s)!;
        });
    }
    /// <summary>Returns text for the current UI culture's language, then English.</summary>
    public string this[string key] => Get(key, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
    /// <summary>Retrieves a translation with culture and final English fallback.</summary>
    public string Get(string key, string culture) => texts.GetValueOrDefault(culture,texts["en"]).GetValueOrDefault(key,texts["en"].GetValueOrDefault(key,key));
    static TextCatalog? shared;
    /// <summary>Text from one catalog that the whole process shares.</summary>
    public static string Translate(string key, string culture) => (shared ??= new()).Get(key, culture);
    /// <summary>The canonical English key set.</summary>
    public IReadOnlyCollection<string> Keys => texts["en"].Keys;
}
