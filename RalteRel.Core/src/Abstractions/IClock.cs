namespace RalteRel.Core.Abstractions;

/// <summary>The current time, so services can be run against a fixed clock.</summary>
public interface IClock
{
    DateTime UtcNow { get; }
}
