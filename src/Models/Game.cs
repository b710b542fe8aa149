/*
 * One game of the library: the texts and release read from its manifest, and where it is installed
 * on this computer. Items hold the same instance for the whole session, so a re-read of the
 * catalog changes it in place (ReplaceTexts, ReplaceRelease) and installing or removing changes
 * its installation. State is derived from the installation and the release on every read.
 */
using System.Globalization;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Models;

/// <summary>A game of the library and its installation on this computer.</summary>
public sealed class Game
{
    public Game(string id, string name, string description, string? imagePath, IReadOnlyList<PatchNote> news,
        Version? availableVersion, string? sha256, bool requiresAccess)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(news);
        Id = id;
        Name = name;
        Description = description;
        ImagePath = imagePath;
        News = news;
        AvailableVersion = availableVersion;
        Sha256 = sha256;
        RequiresAccess = requiresAccess;
    }

    public string Id { get; }

    public string Name { get; private set; }

    public string Description { get; private set; }

    /// <summary>The cached image, relative to the image cache's folder, or null.</summary>
    public string? ImagePath { get; }

    public IReadOnlyList<PatchNote> News { get; private set; }

    /// <summary>The version the manifest offers; null while the game is not released.</summary>
    public Version? AvailableVersion { get; private set; }

    /// <summary>The SHA-256 of the offered build's archive, lowercase hex, or null.</summary>
    public string? Sha256 { get; private set; }

    /// <summary>Only accounts with access to this game see and download it.</summary>
    public bool RequiresAccess { get; }

    public string? InstallPath { get; private set; }

    /// <summary>The installed build's version, or null when it is unknown or nothing is installed.</summary>
    public Version? InstalledVersion { get; private set; }

    public bool IsInstalled => InstallPath is not null;

    public GameState State => !IsInstalled
        ? AvailableVersion is null ? GameState.ComingSoon : GameState.NotInstalled
        : AvailableVersion is not null && (InstalledVersion is null || AvailableVersion > InstalledVersion)
            ? GameState.UpdateAvailable
            : GameState.Ready;

    public string VersionText
    {
        get
        {
            string installed = InstalledVersion?.ToString() ?? Strings.VersionUnknown;
            if (State == GameState.UpdateAvailable)
                return string.Format(CultureInfo.CurrentCulture, Strings.VersionUpdate, installed, AvailableVersion);
            if (IsInstalled)
                return string.Format(CultureInfo.CurrentCulture, Strings.VersionInstalled, installed);
            return AvailableVersion is null
                ? Strings.VersionNone
                : string.Format(CultureInfo.CurrentCulture, Strings.VersionAvailable, AvailableVersion);
        }
    }

    /// <summary>Takes the texts of a fresh read of the same game.</summary>
    public void ReplaceTexts(Game fresh)
    {
        ArgumentNullException.ThrowIfNull(fresh);
        Name = fresh.Name;
        Description = fresh.Description;
        News = fresh.News;
    }

    /// <summary>Takes the release of a fresh read of the same game.</summary>
    public void ReplaceRelease(Game fresh)
    {
        ArgumentNullException.ThrowIfNull(fresh);
        AvailableVersion = fresh.AvailableVersion;
        Sha256 = fresh.Sha256;
    }

    public void AdoptInstallation(string installPath, Version? version)
    {
        ArgumentException.ThrowIfNullOrEmpty(installPath);
        InstallPath = installPath;
        InstalledVersion = version;
    }

    public void RemoveInstallation()
    {
        InstallPath = null;
        InstalledVersion = null;
    }
}
