/*
 * Checks a website origin and builds its guide URL, with a supported culture or English and the
 * platform as the fragment.
 */
namespace Bravebex.Core;

/// <summary>Builds one public website-origin guide URL per client platform.</summary>
public static class UserGuideLink {
    /// <summary>
    /// The base must be an origin with path "/" and no user info, query or fragment; an unlisted
    /// culture such as "it", or "EN" since matching is case-sensitive, becomes "en".
    /// </summary>
    public static Uri Create(string websiteUrl,string culture,string platform){ if(!Uri.TryCreate(websiteUrl,UriKind.Absolute,out var baseUri)||!((baseUri.Scheme==Uri.UriSchemeHttps)||(baseUri.Scheme==Uri.UriSchemeHttp&&baseUri.IsLoopback))||baseUri.UserInfo.Length!=0||baseUri.AbsolutePath!="/"||baseUri.Query.Length!=0||baseUri.Fragment.Length!=0) throw new ArgumentException("Website URL must be an HTTPS origin; loopback HTTP is allowed for development.",nameof(websiteUrl)); if(platform is not ("windows"or"android"))throw new ArgumentException("Unknown guide platform.",nameof(platform)); var selected=TextCatalog.Cultures.Contains(culture)?culture:"en"; return new UriBuilder(baseUri){Path="/guide",Query=$"culture={selected}&ui-culture={selected}",Fragment=platform}.Uri; }
}
