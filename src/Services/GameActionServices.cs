/*
 * Gathers the services that the game actions need into one object and checks every required one
 * for null when it is built. A missing dependency therefore fails at construction and not at first
 * use. Each property is get-only and set once. LauncherStatus is the only optional argument, and
 * it gets its own new instance when none is passed.
 */
using GaltaNix.Client.Services.Installation;
using GaltaNix.Client.Services.Stats;

namespace GaltaNix.Client.Services;

/// <summary>The services required to install and launch a game.</summary>
public sealed class GameActionServices
{
    /// <summary>The services; all are required except the launcher status, which is created when missing.</summary>
    public GameActionServices(
        IInstallService installer,
        IGameLauncher launcher,
        ExistingInstallations installations,
        GameUninstaller uninstaller,
        GameMover mover,
        IFolderPicker folderPicker,
        IFolderOpener folderOpener,
        IConfirmationDialog confirmation,
        IBrowserLauncher browser,
        IPlayTimeTracker playTime,
        LauncherStatus? launcherStatus = null)
    {
        // Each check throws ArgumentNullException with the parameter's name, for example
        // "folderOpener". Every check runs before any property is assigned.
        ArgumentNullException.ThrowIfNull(installer);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(installations);
        ArgumentNullException.ThrowIfNull(uninstaller);
        ArgumentNullException.ThrowIfNull(mover);
        ArgumentNullException.ThrowIfNull(folderPicker);
        ArgumentNullException.ThrowIfNull(folderOpener);
        ArgumentNullException.ThrowIfNull(confirmation);
        ArgumentNullException.ThrowIfNull(browser);
        ArgumentNullException.ThrowIfNull(playTime);
        Installer = installer;
        Launcher = launcher;
        Installations = installations;
        Uninstaller = uninstaller;
        Mover = mover;
        FolderPicker = folderPicker;
        FolderOpener = folderOpener;
        Confirmation = confirmation;
        Browser = browser;
        PlayTime = playTime;
        // A status created here starts with IsOutdated false. Anything that must raise or observe
        // the title-bar indicator has to use this same instance, either the one passed in or this
        // property.
        LauncherStatus = launcherStatus ?? new();
    }

    /// <summary>The launcher state observed by the shell window's title-bar indicator.</summary>
    public LauncherStatus LauncherStatus { get; }

    /// <summary>The installation facility.</summary>
    public IInstallService Installer { get; }

    /// <summary>The launching facility.</summary>
    public IGameLauncher Launcher { get; }

    /// <summary>The service that scans the existing installations.</summary>
    public ExistingInstallations Installations { get; }

    /// <summary>The service that uninstalls the games.</summary>
    public GameUninstaller Uninstaller { get; }

    /// <summary>The service that moves the games to another folder.</summary>
    public GameMover Mover { get; }

    /// <summary>The folder selection dialog.</summary>
    public IFolderPicker FolderPicker { get; }

    /// <summary>The facility that opens a game folder in Windows Explorer.</summary>
    public IFolderOpener FolderOpener { get; }

    /// <summary>The confirmation dialog.</summary>
    public IConfirmationDialog Confirmation { get; }

    /// <summary>The facility that opens a link in the browser.</summary>
    public IBrowserLauncher Browser { get; }

    /// <summary>The play time tracker.</summary>
    public IPlayTimeTracker PlayTime { get; }
}
