/*
 * Turns the configured statistics address into a Uri only when it is fit to post to, and into null
 * otherwise.
 */
using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services.Stats;

/// <summary>
/// Het eindpunt voor de statistieken. Een adres is alleen bruikbaar als het een absoluut <c>https</c>-adres
/// zonder query, fragment of gebruikersgegevens is.
/// </summary>
public sealed class StatsOptions
{
    public string? Endpoint { get; init; }

    [JsonIgnore]
    public Uri? EndpointUri
    {
        get
        {
            // The text is trimmed and parsed again on every read, and a relative path yields null.
            if (!Uri.TryCreate(Endpoint?.Trim(), UriKind.Absolute, out var uri))
            {
                return null;
            }

            return uri.Scheme != Uri.UriSchemeHttps
                || uri.Query.Length > 0
                || uri.Fragment.Length > 0
                || uri.UserInfo.Length > 0
                ? null
                : uri;
        }
    }
}
