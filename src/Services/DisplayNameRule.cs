/*
 * Decides whether a name sent by a provider may be shown; the Discord reply and the Google service
 * both check names with it.
 */
namespace GaltaNix.Client.Services;

/// <summary>
/// What the access services accept as the account name: any Unicode text with its capital letters
/// and spacing, so that a Google name like Jóhann or a hyphenated surname is shown as it is; only
/// blank names, overly long ones and ones holding control characters fall short.
/// </summary>
public static class DisplayNameRule
{
    /// <summary>
    /// Length counts UTF-16 code units, so a name made of 60 emoji counts as 120 here and fails.
    /// </summary>
    private const int MaxLength = 100;

    /// <summary>Whether the name may be shown: not blank, within the limit, without control characters.</summary>
    public static bool IsUsable(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= MaxLength
            && !name.Any(char.IsControl);
}
