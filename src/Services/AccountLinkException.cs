/*
 * An exception whose Message is the user-facing text for a failed link or merge; the second
 * constructor keeps the underlying cause as InnerException.
 */
namespace GaltaNix.Client.Services;

/// <summary>
/// A failure of account linking, already carrying the message shown to the user.
/// </summary>
/// <remarks>
/// The message is produced where the cause is known, and a catch at a call site gets that
/// message and nothing else.
/// </remarks>
public sealed class AccountLinkException : Exception
{
    public AccountLinkException(string message) : base(message)
    {
    }

    public AccountLinkException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
