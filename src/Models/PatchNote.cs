namespace GaltaNix.Client.Models;

/// <summary>One news entry of a game: its date, text and an optional link to the full note.</summary>
public sealed record PatchNote(DateOnly Date, string Text, Uri? Url);
