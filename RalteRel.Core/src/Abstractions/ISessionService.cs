/*
 * StartSessionAsync takes the user with their permission codes and EndSessionAsync ends the
 * session; SessionExpired, IsActive, GetIdleTimeAsync and ReportActivity serve its idle timeout.
 */
using RalteRel.Core.Entities.Identity;

namespace RalteRel.Core.Abstractions;

/// <summary>The signed-in session and its idle timeout.</summary>
public interface ISessionService
{
    event EventHandler? SessionExpired;
    bool IsActive { get; }
    Task<TimeSpan> GetIdleTimeAsync();
    Task StartSessionAsync(User user, IReadOnlyList<string> permissions, CancellationToken ct = default);
    Task EndSessionAsync(CancellationToken ct = default);
    void ReportActivity();
}
