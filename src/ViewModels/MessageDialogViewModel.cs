/*
 * Holds the content and the result of a dialog shown in its own window. Four factories fix the
 * allowed combinations: Info and Error have one button, Question adds a decline button, and
 * DestructiveQuestion also flags the dialog as an error and makes decline the default. Confirm or
 * Cancel closes the dialog only once, records IsConfirmed and raises CloseRequested so the view
 * can close its window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GaltaNix.Client.ViewModels;

/// <summary>
/// Dialog mit eigenem Fenster: alle Systemdialoge werden in das Fenster geholt. Der Aufrufer
/// legt den Text fest und liest nach dem Schließen ab, ob bestätigt wurde.
/// </summary>
public sealed partial class MessageDialogViewModel : ObservableObject
{
    private MessageDialogViewModel(
        string title,
        string message,
        string confirmText,
        string? declineText,
        bool isError,
        bool isDeclineDefault)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(message);
        // Title and message may be empty but not null; the confirm label must contain
        // non-whitespace text.
        ArgumentException.ThrowIfNullOrWhiteSpace(confirmText);

        Title = title;
        Message = message;
        ConfirmText = confirmText;
        // A null decline text becomes empty, which makes HasDecline false; this is the one-button
        // form used by Info and Error.
        DeclineText = declineText ?? string.Empty;
        IsError = isError;
        IsDeclineDefault = isDeclineDefault;
    }

    public event EventHandler? CloseRequested;

    public string Title { get; }

    public string Message { get; }

    public string ConfirmText { get; }

    public string DeclineText { get; }

    public bool HasDecline => DeclineText.Length > 0;

    public bool IsError { get; }

    /// <summary>
    /// Warnung vor einem unumkehrbaren Schritt (<see cref="DestructiveQuestion"/>) → wird der
    /// Ablehnen-Button zur Voreinstellung und der Eröffnungsfokus liegt auf ihm — nur so fällt ein
    /// beiläufiges Enter oder Leertaste nicht versehentlich auf die Bestätigung eines Löschens.
    /// </summary>
    public bool IsDeclineDefault { get; }

    public bool IsConfirmDefault => !IsDeclineDefault;

    public bool IsConfirmed { get; private set; }

    public bool IsClosed { get; private set; }

    public static MessageDialogViewModel Info(string title, string message, string okText) =>
        new(title, message, okText, null, isError: false, isDeclineDefault: false);

    public static MessageDialogViewModel Error(string title, string message, string okText) =>
        new(title, message, okText, null, isError: true, isDeclineDefault: false);

    public static MessageDialogViewModel Question(
        string title, string message, string confirmText, string declineText)
    {
        // A real decline label is required, so HasDecline is always true for a question.
        ArgumentException.ThrowIfNullOrWhiteSpace(declineText);
        return new(title, message, confirmText, declineText, isError: false, isDeclineDefault: false);
    }

    public static MessageDialogViewModel DestructiveQuestion(
        string title, string message, string confirmText, string declineText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(declineText);
        // IsError is true here as well, so a destructive question is flagged like an error dialog.
        return new(title, message, confirmText, declineText, isError: true, isDeclineDefault: true);
    }

    [RelayCommand]
    private void Confirm() => Close(confirmed: true);

    /// <summary>
    /// Records a negative result; a caller that never sees Confirm reads IsConfirmed as false.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Close(confirmed: false);

    private void Close(bool confirmed)
    {
        // Only the first close counts: Confirm followed by Cancel leaves IsConfirmed true and
        // raises CloseRequested once.
        if (IsClosed)
        {
            return;
        }

        // IsClosed is set before the event so that a handler calling Close again returns early.
        IsClosed = true;
        IsConfirmed = confirmed;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
