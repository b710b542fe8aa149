/*
 * The sign-in providers the launcher knows, as a closed set of instances compared by reference.
 * Key is the stable name written to files and headers, Name the brand shown to the user.
 */
using System.Globalization;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Models;

/// <summary>One sign-in provider: Discord, Twitch or Google.</summary>
public sealed class LoginProvider
{
    public static readonly LoginProvider Discord = new("discord", "Discord");
    public static readonly LoginProvider Twitch = new("twitch", "Twitch");
    public static readonly LoginProvider Google = new("google", "Google");

    private LoginProvider(string key, string name)
    {
        Key = key;
        Name = name;
    }

    /// <summary>Every provider, in the order the views show them.</summary>
    public static IReadOnlyList<LoginProvider> All { get; } = [Discord, Twitch, Google];

    /// <summary>The stable key, stored and sent to the worker.</summary>
    public string Key { get; }

    /// <summary>The provider's name as shown.</summary>
    public string Name { get; }

    /// <summary>The label of the button that links this provider to the account.</summary>
    public string LinkText => string.Format(CultureInfo.CurrentCulture, Strings.ProfileLinkProvider, Name);

    /// <summary>Says which provider an account signed in with.</summary>
    public string ProviderText => string.Format(CultureInfo.CurrentCulture, Strings.LoginProviderVia, Name);

    /// <summary>The provider for a stored key, or null for a key this version does not know.</summary>
    public static LoginProvider? FromKey(string? key) => All.FirstOrDefault(p => p.Key == key);
}
