/*
 * Maps each game id to its detector and falls back to one that finds nothing.
 */
namespace GaltaNix.Client.Services.Installation;

// The detector for each game, looked up by id.
public sealed class InstallationDetectors
{
    private readonly Dictionary<string, IInstallationDetector> _byGameId;

    public InstallationDetectors(IEnumerable<IInstallationDetector> detectors)
    {
        ArgumentNullException.ThrowIfNull(detectors);
        // ToDictionary throws when two detectors share a GameId, and the ordinal comparer makes
        // ids case-sensitive.
        _byGameId = detectors.ToDictionary(d => d.GameId, StringComparer.Ordinal);
    }

    // A game with no detector registered gets a nothing-found one rather than null, so the
    // install code keeps a single path per call and simply finds nothing.
    public IInstallationDetector For(string gameId)
    {
        if (_byGameId.TryGetValue(gameId, out IInstallationDetector? detector))
        {
            return detector;
        }

        return new NoInstallationDetector(gameId);
    }
}
