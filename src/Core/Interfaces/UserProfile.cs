/*
 * Mutable profile data; Email defaults to empty, so it is not null after construction.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Профиль вошедшего пользователя.</summary>
public sealed class UserProfile
{
    public string Email { get; set; } = string.Empty;

    public bool EmailConfirmed { get; set; }

    public int BallotBalance { get; set; }
}
