/*
 * Holds the limits and format checks that play-time data must meet, both in the local file and in
 * requests. Each pattern ends in \z so that a trailing newline cannot pass.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GaltaNix.Client.Services.Stats;

/// <summary>
/// De regels waaraan speeltijdgegevens moeten voldoen, in het lokale bestand en in verzoeken aan
/// <c>playtime.php</c>.
/// </summary>
public static class PlayTimeRules
{
    /// <summary>De hoogste rapportabele duur per verzoek.</summary>
    public const long MaxSeconds = 24L * 60 * 60;

    /// <summary>
    /// De hoogste waarde die als totaal per spel wordt aangenomen.
    /// </summary>
    public const long MaxServerSeconds = 100_000_000;

    /// <summary>
    /// MaxQueued bounds the report queue and, multiplied by MaxSeconds, the longest run that is
    /// recorded. MaxGames bounds the number of server totals read.
    /// </summary>
    public const int MaxQueued = 200;
    public const int MaxGames = 64;

    /// <summary>
    /// Example: "tetris_2" and "0-a" pass. "_x" fails on its first character, and a 33-character
    /// name fails on length.
    /// </summary>
    private static readonly Regex GamePattern = new(@"^[a-z0-9][a-z0-9_\-]{0,31}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex MessageIdPattern = new(@"^[A-Za-z0-9_\-]{16,128}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex TokenPattern = new(@"^[A-Za-z0-9._\-]{8,2048}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex VersionPattern = new(@"^(?=[0-9.]{3,27}\z)[0-9]+(?:\.[0-9]+){1,3}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Kleine letters, cijfers, <c>_</c> en <c>-</c>, hoogstens 32 tekens.</summary>
    public static bool IsValidGame(string? game) => game is not null && GamePattern.IsMatch(game);

    /// <summary>Een berichtid van 16 tot 128 tekens, zoals de GUID zonder koppeltekens die de launcher zelf maakt.</summary>
    public static bool IsValidMessageId(string? id) => id is not null && MessageIdPattern.IsMatch(id);

    /// <summary>
    /// Het toegangstoken: alleen tekens die in een JWT voorkomen.
    /// </summary>
    public static bool IsValidToken(string? token) => token is not null && TokenPattern.IsMatch(token);

    /// <summary>Een <c>yyyy-MM-dd</c>-datum.</summary>
    public static bool IsDay(string? value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    public static bool IsValidVersion(string? version) => version is not null && VersionPattern.IsMatch(version);

    /// <summary>
    /// Accepts 1 to 86,400 seconds, the range that the tracker's split into queue entries produces.
    /// </summary>
    public static bool IsValidSeconds(long seconds) => seconds is >= 1 and <= MaxSeconds;
}
