namespace GaltaNix.Client.Services;

/// <summary>
/// How far the current game install has got. <see cref="Transfer"/>, when present, gives the
/// actual numbers behind <see cref="Fraction"/>: how far along the download is and how fast it is
/// going, so that the bar can show something more useful than a percent on its own.
/// </summary>
/// <param name="Fraction">0 to 1.</param>
/// <param name="Text">A fixed text to show, else null.</param>
/// <param name="Transfer">The transfer numbers, else null.</param>
public readonly record struct InstallProgress(double Fraction, string? Text = null, TransferStatus? Transfer = null);
