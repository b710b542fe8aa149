/*
 * The seams between the launcher's view models, its services and the Windows-only parts: each
 * interface is implemented by the class its name and members match, and the view models see only
 * these.
 */
using System.Collections.Specialized;
using GaltaNix.Client.Models;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Services;

/// <summary>Where the remembered sign-in is kept between runs.</summary>
public interface ITokenStore
{
    /// <summary>The remembered sign-in, or null when there is none that can be used.</summary>
    StoredSignIn? Load();

    void Save(StoredSignIn signIn);

    void Clear();
}

/// <summary>Sign-in, restore and sign-out as the login view uses them.</summary>
public interface IAuthService
{
    IReadOnlyList<LoginProvider> ConfiguredProviders { get; }

    /// <summary>Signs in with the provider; a failure is an AuthenticationException with a text to show.</summary>
    Task<UserProfile> SignInAsync(LoginProvider provider, CancellationToken cancellationToken);

    /// <summary>The remembered sign-in still valid, or null.</summary>
    Task<UserProfile?> RestoreAsync(CancellationToken cancellationToken);

    void SignOut();
}

/// <summary>The signed-in account's access token for the download worker.</summary>
public interface IAccessTokenProvider
{
    /// <summary>The credential, or null when nobody is signed in.</summary>
    Task<AccessCredential?> GetAccessTokenAsync(CancellationToken cancellationToken);
}

/// <summary>Opens an address in the user's browser.</summary>
public interface IBrowserLauncher
{
    void Open(Uri uri);
}

/// <summary>Starts the loopback listener that receives an OAuth redirect (RFC 8252).</summary>
public interface IRedirectListenerFactory
{
    /// <summary>Listens on the port given; throws an IOException when the port is taken.</summary>
    IRedirectListener Listen(int port);
}

/// <summary>One listening loopback address, waiting for the browser's redirect.</summary>
public interface IRedirectListener : IDisposable
{
    /// <summary>The query of the first redirect that reaches the listener, percent-decoded.</summary>
    Task<NameValueCollection> WaitForCallbackAsync(CancellationToken cancellationToken);
}

/// <summary>Links further sign-in providers to the account, and merges accounts.</summary>
public interface IAccountLinkClient
{
    bool CanLink(LoginProvider other);

    Task<AccountLinkOutcome> LinkAsync(LoginProvider other, CancellationToken cancellationToken);

    Task<AccountLinkResult> MergeAsync(PendingMerge pending, CancellationToken cancellationToken);

    Task<IReadOnlyList<LoginProvider>?> GetLinkedProvidersAsync(CancellationToken cancellationToken);
}

/// <summary>Shows the accounts dialog.</summary>
public interface IAccountsDialog
{
    void Show(AccountsDialogViewModel viewModel);
}

/// <summary>The system clipboard.</summary>
public interface IClipboard
{
    /// <summary>False when the clipboard could not be written.</summary>
    bool TrySetText(string text);
}

/// <summary>Asks the user to confirm an action.</summary>
public interface IConfirmationDialog
{
    bool Confirm(string title, string message);

    bool Confirm(string title, string message, string confirmText, string declineText);
}

/// <summary>Shows a message with only an OK button.</summary>
public interface IInfoDialog
{
    void ShowInfo(string title, string message);

    void ShowError(string title, string message);
}

/// <summary>The running launcher process, as the update flow needs it.</summary>
public interface ILauncherLifetime
{
    void ReleaseInstance();

    void RestoreInstance();

    void Exit();
}

/// <summary>The launcher's log.</summary>
public interface ILauncherLog
{
    void Info(string message);

    void Warning(string message);
}

/// <summary>The games of the library.</summary>
public interface IGameCatalog
{
    /// <summary>Throws GameCatalogUnavailableException when no game could be read at all.</summary>
    Task<GameCatalogResult> GetGamesAsync(CancellationToken cancellationToken);
}

/// <summary>Which access-gated games the signed-in account may download.</summary>
public interface IGameAccess
{
    /// <summary>Null when there is no answer.</summary>
    Task<GameAccessResult?> GetAccessAsync(CancellationToken cancellationToken);
}

/// <summary>Redeems invite codes.</summary>
public interface IInviteClient
{
    Task<InviteRedeemResult> RedeemAsync(string code, CancellationToken cancellationToken);
}

/// <summary>Asks for access to a game.</summary>
public interface IAccessRequestClient
{
    /// <summary>The games access can be requested for; null when they could not be read.</summary>
    Task<IReadOnlyList<string>?> GetRequestableGameIdsAsync(CancellationToken cancellationToken);

    Task<AccessRequestResult> RequestAsync(string gameId, string requesterName, CancellationToken cancellationToken);
}

/// <summary>Starts an installed game and waits until it ends.</summary>
public interface IGameLauncher
{
    Task RunAsync(Game game, CancellationToken cancellationToken);
}

/// <summary>Lets the user pick a folder.</summary>
public interface IFolderPicker
{
    /// <summary>The folder picked, or null when the dialog was cancelled.</summary>
    string? PickFolder(string title);
}

/// <summary>Shows a folder in the file manager.</summary>
public interface IFolderOpener
{
    /// <summary>Opens the folder; throws GameActionException when it is missing or cannot be opened.</summary>
    void Open(string folder);
}

/// <summary>The user's preferences, kept between runs.</summary>
public interface IPreferencesStore
{
    void SaveLanguage(LanguagePreference language);

    void SaveTheme(ThemePreference theme);

    /// <summary>The chosen install folder, or null for the default.</summary>
    string? LoadInstallFolder();

    void SaveInstallFolder(string? folder);

    bool LoadUsageReportingEnabled();

    void SaveUsageReportingEnabled(bool enabled);

    DateOnly? LoadLastUsagePingDate();

    void SaveLastUsagePingDate(DateOnly date);

    IReadOnlyList<LoginProvider> LoadLinkedProviders(string accountHash);

    void SaveLinkedProvider(string accountHash, LoginProvider provider);
}
