namespace GaltaNix.Client.Models;

/// <summary>The signed-in account as the views show it.</summary>
/// <param name="DisplayName">The name to show.</param>
/// <param name="IdHash">The hashed account id, or null when the provider gave none that can be hashed.</param>
/// <param name="Provider">The provider the account signed in with.</param>
public sealed record UserProfile(string DisplayName, string? IdHash, LoginProvider Provider);
