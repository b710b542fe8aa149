/*
 * Represents the three outcomes of an update check. Newer wraps a manifest and marks the check as
 * succeeded, while Current and Failed are single shared instances that carry no manifest. As a
 * result, a non-null Available always comes with Succeeded set to true.
 */
namespace GaltaNix.Client.Services.Update;

/// <summary>What a launcher update check concluded.</summary>
public sealed class UpdateCheckResult
{
    UpdateCheckResult(bool succeeded, UpdateManifest? available)
    {
        Succeeded = succeeded;
        Available = available;
    }

    /// <summary>False when the check could not be completed.</summary>
    public bool Succeeded { get; }

    /// <summary>Set only when a newer version is available.</summary>
    public UpdateManifest? Available { get; }

    /// <summary>A newer version is available.</summary>
    public static UpdateCheckResult Newer(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return new UpdateCheckResult(true, manifest);
    }

    /// <summary>The launcher is up to date.</summary>
    public static UpdateCheckResult Current { get; } = new(true, null);

    /// <summary>The check could not be completed.</summary>
    public static UpdateCheckResult Failed { get; } = new(false, null);
}
