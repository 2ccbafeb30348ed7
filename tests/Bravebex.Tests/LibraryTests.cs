/*
 * Unit tests of Core and Contracts helpers that need no coordinator: text catalog fallback, the
 * user guide link and the origins it refuses, user name rules, which login field names the
 * account, and the protocol version that a federation sync request requires.
 */
using System.Text.Json;
using Bravebex.Contracts;
using Bravebex.Core;

namespace Bravebex.Tests;

public class LibraryTests
{
    [Fact]
    public void TextCatalogFallsBackToEnglishThenToTheKey()
    {
        var catalog = new TextCatalog();
        Assert.Equal("Deutsch", catalog.Get("Language", "de"));
        // "pt" has no catalog, so the English text is used, and an unknown key comes back as
        // itself.
        Assert.Equal("English", catalog.Get("Language", "pt"));
        Assert.Equal("NoSuchKey", catalog.Get("NoSuchKey", "ru"));
        Assert.Contains("Language", catalog.Keys);
    }

    [Fact]
    public void UserGuideLinkBuildsOneUrlAndRefusesBadOrigins()
    {
        // The link is the origin plus /guide with the culture in both query values and the
        // platform as the fragment; an unsupported culture falls back to en.
        Assert.Equal("https://example.org/guide?culture=fr&ui-culture=fr#windows", UserGuideLink.Create("https://example.org/", "fr", "windows").AbsoluteUri);
        Assert.Equal("http://127.0.0.1:5000/guide?culture=en&ui-culture=en#android", UserGuideLink.Create("http://127.0.0.1:5000", "pt", "android").AbsoluteUri);
        foreach (var bad in new[] { "http://example.org/", "https://example.org/docs", "https://user@example.org/", "https://example.org/?q=1" })
            Assert.Throws<ArgumentException>(() => UserGuideLink.Create(bad, "en", "windows"));
        Assert.Throws<ArgumentException>(() => UserGuideLink.Create("https://example.org/", "en", "linux"));
    }

    /// <summary>
    /// Names of 3 to 12 Latin letters or digits pass; 2 or 13 characters, an underscore, Cyrillic
    /// letters or null fail.
    /// </summary>
    [Theory]
    [InlineData("abc", true)]
    [InlineData("abcdefghij12", true)]
    [InlineData("ab", false)]
    [InlineData("abcdefghij123", false)]
    [InlineData("ab_c", false)]
    [InlineData("абвг", false)]
    [InlineData(null, false)]
    public void UserNameRulesBoundLengthAndCharacters(string? name, bool valid) => Assert.Equal(valid, UserNameRules.IsValid(name));

    [Fact]
    public void LoginAccountNamePrefersUserNameEvenWhenEmpty()
    {
        // An empty UserName that was set is still used as the account name, and the first argument
        // is used only when UserName is not set.
        Assert.Equal("", new LoginRequest("mail", "p") { UserName = "" }.AccountName);
        Assert.Equal("mail", new LoginRequest("mail", "p").AccountName);
    }

    [Fact]
    public void FederationSyncRequestNeedsProtocolVersion()
    {
        // Under the web options the JSON names are camelCase, and leaving out protocolVersion
        // throws.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<FederationSyncRequest>("""{"after":1}""", JsonSerializerOptions.Web));
        Assert.Equal(4, JsonSerializer.Deserialize<FederationSyncRequest>("""{"after":1,"protocolVersion":4}""", JsonSerializerOptions.Web)!.ProtocolVersion);
    }
}
