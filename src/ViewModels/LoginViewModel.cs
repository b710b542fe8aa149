/*
 * Drives the sign-in screen: RestoreAsync tries to resume an earlier session, and the sign-in
 * command signs in with a chosen provider. Both hand a successful profile to the signedIn callback
 * supplied by the owner. While a restore runs, the sign-in command is disabled. Failures become
 * ErrorText, and HasError follows it for display. The provider list is rebuilt from the auth
 * service whenever texts are refreshed.
 */
using System.ComponentModel;
using System.Security.Authentication;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;

namespace GaltaNix.Client.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    public static Uri PrivacyPolicyUrl => new(Strings.LoginPrivacyUrl);

    public static string PrivacyOpenFailedText => Strings.LoginPrivacyOpenFailed;

    private readonly IAuthService _auth;
    private readonly IBrowserLauncher _browser;
    private readonly Action<UserProfile> _signedIn;

    public LoginViewModel(IAuthService auth, IBrowserLauncher browser, Action<UserProfile> signedIn)
    {
        ArgumentNullException.ThrowIfNull(auth);
        ArgumentNullException.ThrowIfNull(browser);
        ArgumentNullException.ThrowIfNull(signedIn);

        _auth = auth;
        _browser = browser;
        _signedIn = signedIn;
        Providers = ListedProviders();
    }

    public IReadOnlyList<LoginProvider> Providers { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    public bool HasError => ErrorText.Length > 0;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private bool _isRestoring;

    public void RefreshTexts()
    {
        // The list is recomputed and announced by hand, since Providers has no generated change
        // notification.
        Providers = ListedProviders();
        OnPropertyChanged(nameof(Providers));
    }

    public async Task RestoreAsync()
    {
        // Setting IsRestoring disables SignInCommand through NotifyCanExecuteChangedFor, so a
        // manual sign-in cannot start during the restore; the finally block always clears it
        // again.
        IsRestoring = true;
        try
        {
            UserProfile? profile = await _auth.RestoreAsync(CancellationToken.None);
            if (profile is not null)
            {
                _signedIn(profile);
            }
        }
        catch (Exception)
        {
            // Log-in, not Launcher-Start: keine Diagnosemeldung.
        }
        finally
        {
            IsRestoring = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSignIn), IncludeCancelCommand = true)]
    private async Task SignInAsync(LoginProvider? provider, CancellationToken cancellationToken)
    {
        // Repeats the CanExecute rule so a direct call without a provider or during a restore does
        // nothing.
        if (!CanSignIn(provider))
        {
            return;
        }

        // Clears the message of an earlier attempt before trying again.
        ErrorText = string.Empty;
        try
        {
            UserProfile profile = await _auth.SignInAsync(provider!, cancellationToken);
            _signedIn(profile);
        }
        catch (AuthenticationException ex)
        {
            // Only authentication failures and cancellation become messages; any other exception
            // leaves the command.
            ErrorText = ex.Message;
        }
        catch (OperationCanceledException)
        {
            // Reached when the generated cancel command from IncludeCancelCommand fires the token,
            // or when the auth service itself cancels; the user sees a fixed cancelled text.
            ErrorText = SignInMessages.Cancelled;
        }
    }

    [RelayCommand]
    private void OpenPrivacyPolicy()
    {
        ErrorText = string.Empty;
        try
        {
            _browser.Open(PrivacyPolicyUrl);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException)
        {
            // Die Datenschutzerklärung lässt sich nur von diesem Rechner aus öffnen — deshalb an
            // dieser Stelle im Klartext, nicht als Diagnosemeldung.
            ErrorText = PrivacyOpenFailedText;
        }
    }

    private bool CanSignIn(LoginProvider? provider) => provider is not null && !IsRestoring;

    private List<LoginProvider> ListedProviders()
    {
        IReadOnlyList<LoginProvider> configured = _auth.ConfiguredProviders;
        // Discord is always listed, and every other provider only if the auth service reports it
        // as configured. Order follows LoginProvider.All: with All = [Discord, X, Y] and
        // configured = [Y], the result is [Discord, Y].
        return LoginProvider.All
            .Where(p => p == LoginProvider.Discord || configured.Contains(p))
            .ToList();
    }
}
