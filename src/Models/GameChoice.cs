namespace GaltaNix.Client.Models;

/// <summary>A game offered in a selection list: its id and the name to show.</summary>
public sealed record GameChoice(string Id, string Name);
