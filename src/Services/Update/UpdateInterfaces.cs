/*
 * The launcher update seams: the check and download, the installer start, its signature check and
 * the question whether to install.
 */
namespace GaltaNix.Client.Services.Update;

/// <summary>Checks for, downloads and starts a newer launcher.</summary>
public interface ILauncherUpdateService
{
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken);

    /// <summary>Downloads and verifies the installer; returns its path.</summary>
    Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken cancellationToken);

    void StartInstaller(string installerPath);
}

/// <summary>Starts a downloaded installer.</summary>
public interface IInstallerStarter
{
    void Start(string path, string arguments);
}

/// <summary>Checks an installer's signature against the launcher's key.</summary>
public interface IInstallerSignatureVerifier
{
    bool IsValid(string path, byte[] signature);
}

/// <summary>Asks whether a launcher update is to be installed now.</summary>
public interface IUpdateDialog
{
    bool AskToInstall(string title, string message);
}
