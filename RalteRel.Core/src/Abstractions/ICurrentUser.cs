namespace RalteRel.Core.Abstractions;

/// <summary>The signed-in user, as services that stamp or audit their work see it.</summary>
public interface ICurrentUser
{
    Guid? UserId { get; }
    string? Username { get; }
}
