/*
 * Counts failed logins per username in memory and locks a name out for 15 minutes once it reaches
 * five failures within a 15-minute window. Names are compared case-insensitively.
 * AuthenticationService checks GetLockoutRemaining before each login, calls RegisterFailure on a
 * bad name or password, and calls Clear on success. All state is lost when the process ends.
 */
using System.Collections.Concurrent;
using RalteRel.Core.Abstractions;

namespace RalteRel.Business.Authentication;

public sealed class LoginAttemptTracker
{
    private readonly IClock _clock;

    private const int MaxFailures = 5;
    /// <summary>
    /// The window is measured from the first failure of a run, not as a sliding window.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);

    private readonly ConcurrentDictionary<string, AttemptState> _state;

    public LoginAttemptTracker(IClock clock)
    {
        this._clock = clock;
        this._state = new ConcurrentDictionary<string, AttemptState>(StringComparer.OrdinalIgnoreCase);
    }

    public TimeSpan? GetLockoutRemaining(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return null;
        }

        // A lockout ends by time alone; the stored entry stays until the next failure or Clear.
        if (!this._state.TryGetValue(username, out var state) || state.LockedUntil is null)
        {
            return null;
        }

        var remaining = state.LockedUntil.Value - this._clock.UtcNow;
        // A zero or negative remaining time means the lock has already passed.
        return remaining > TimeSpan.Zero ? remaining : null;
    }

    public void RegisterFailure(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return;
        }

        // AddOrUpdate may run Bump more than once under contention, so Bump only computes a new
        // state and changes nothing else.
        this._state.AddOrUpdate(
            username,
            _ => new AttemptState(1, this._clock.UtcNow, null),
            (_, existing) => Bump(existing));
    }

    public void Clear(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return;
        }
        this._state.TryRemove(username, out _);
    }

    /// <summary>
    /// Example with failures at minutes 0, 2, 4, 6 and 8: the counts go 1 to 5, and the fifth sets
    /// LockedUntil to minute 23. A failure at minute 16 starts over at count 1 with no lock.
    /// </summary>
    private AttemptState Bump(AttemptState s)
    {
        var now = this._clock.UtcNow;
        if (now - s.FirstAttemptAt > Window)
        {
            return new AttemptState(1, now, null);
        }

        var failures = s.FailureCount + 1;
        // Once the count is five or more, each further failure inside the window moves the lock to
        // now plus 15 minutes.
        DateTime? lockedUntil = failures >= MaxFailures
            ? now.Add(LockDuration)
            : null;

        return new AttemptState(failures, s.FirstAttemptAt, lockedUntil);
    }

    private sealed record AttemptState(
        int FailureCount,
        DateTime FirstAttemptAt,
        DateTime? LockedUntil);
}
