namespace GaltaNix.Client.Services.Signal;

/// <summary>A signal from the backend that the launcher should check again for news.</summary>
public interface ICheckSignal
{
    /// <summary>Raised when the signal arrives.</summary>
    event EventHandler? Received;

    /// <summary>Listens until the token is cancelled.</summary>
    Task RunAsync(CancellationToken cancellationToken);
}
