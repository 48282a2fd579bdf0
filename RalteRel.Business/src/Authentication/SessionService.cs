/*
 * Tracks the idle time of the single session in this process and raises SessionExpired when no
 * activity is reported for the configured timeout. StartSessionAsync fills CurrentUserService and
 * records activity, ReportActivity keeps it fresh, a 30-second timer checks for idleness, and
 * EndSessionAsync clears the user and stops the timer. All session state is guarded by one lock,
 * and the event is raised outside it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Entities.Identity;

namespace RalteRel.Business.Authentication;

public sealed class SessionService : ISessionService, IDisposable
{
    private readonly CurrentUserService _currentUser;
    private readonly IClock _clock;
    private readonly ILogger<SessionService> _logger;
    /// <summary>
    /// Set once in the constructor from Auth:SessionTimeoutMinutes. A missing or non-numeric value,
    /// or one below 1, gives 30 minutes.
    /// </summary>
    private readonly TimeSpan _timeout;

    private readonly object _gate = new();
    private DateTime? _lastActivity;
    /// <summary>
    /// The timer sets this on expiry, so SessionExpired fires only once per session and later
    /// activity cannot revive it. Only StartSessionAsync and EndSessionAsync reset it.
    /// </summary>
    private bool _expired;
    private Timer? _timer;
    private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(30);

    public SessionService(
        CurrentUserService currentUser,
        IClock clock,
        IConfiguration configuration,
        ILogger<SessionService> logger)
    {
        _currentUser = currentUser;
        _clock = clock;
        _logger = logger;

        var minutes = 30;
        if (int.TryParse(configuration["Auth:SessionTimeoutMinutes"], out var m) && m >= 1)
        {
            minutes = m;
        }
        _timeout = TimeSpan.FromMinutes(minutes);
    }

    public event EventHandler? SessionExpired;

    public bool IsActive
    {
        // An expired session still has a user in CurrentUserService until EndSessionAsync runs,
        // but it reports inactive here.
        get { lock (_gate) return _lastActivity is not null && !_expired; }
    }

    public Task<TimeSpan> GetIdleTimeAsync()
    {
        lock (_gate)
        {
            if (_lastActivity is null)
            {
                return Task.FromResult(TimeSpan.Zero);
            }
            var idle = _clock.UtcNow - _lastActivity.Value;
            // Clamps to zero if the clock has moved backward.
            return Task.FromResult(idle < TimeSpan.Zero ? TimeSpan.Zero : idle);
        }
    }

    public Task StartSessionAsync(
        User user,
        IReadOnlyList<string> permissions,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(permissions);

        // The role name is null when the user was loaded without its Role.
        _currentUser.SetSession(
            user.Id,
            user.Username,
            user.FullName,
            user.RoleId,
            user.Role?.NameEn,
            permissions);

        lock (_gate)
        {
            _lastActivity = _clock.UtcNow;
            _expired = false;

            // One timer is reused, so calling StartSessionAsync again only resets the activity
            // time and the expired flag.
            if (_timer is null)
            {
                _timer = new Timer(OnTimerTick, null, _checkInterval, _checkInterval);
            }
        }

        _logger.LogInformation(
            "Session started for {Username}. Timeout {Minutes} min.",
            user.Username, _timeout.TotalMinutes);

        return Task.CompletedTask;
    }

    public Task EndSessionAsync(CancellationToken ct = default)
    {
        // The username is read before clearing so it can still be logged afterward.
        var username = _currentUser.Username;

        _currentUser.ClearSession();

        lock (_gate)
        {
            _lastActivity = null;
            _expired = false;
            // If a tick is already running when the timer is disposed, it takes the lock after
            // this, finds _lastActivity null and returns.
            _timer?.Dispose();
            _timer = null;
        }

        if (!string.IsNullOrEmpty(username))
        {
            _logger.LogInformation("Session ended for {Username}.", username);
        }

        return Task.CompletedTask;
    }

    public void ReportActivity()
    {
        lock (_gate)
        {
            // Activity is ignored when there is no session or it has expired; a new
            // StartSessionAsync is needed.
            if (_lastActivity is null || _expired)
            {
                return;
            }
            _lastActivity = _clock.UtcNow;
        }
    }

    private void OnTimerTick(object? state)
    {
        bool shouldFire;
        lock (_gate)
        {
            if (_lastActivity is null || _expired)
            {
                return;
            }

            // With the default 30-minute timeout and 30-second checks, expiry is noticed up to 30
            // s after idle time reaches 30 minutes.
            if (_clock.UtcNow - _lastActivity.Value >= _timeout)
            {
                _expired = true;
                shouldFire = true;
            }
            else
            {
                shouldFire = false;
            }
        }

        // The event is raised only after the lock is released, so handlers never run while holding
        // it.
        if (!shouldFire)
        {
            return;
        }

        _logger.LogInformation(
            "Session for {Username} expired after {Idle:F1} min idle.",
            _currentUser.Username, _timeout.TotalMinutes);

        try
        {
            // This runs on a timer thread, so handler exceptions are logged here instead of being
            // left unhandled on that thread.
            SessionExpired?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error dispatching SessionExpired.");
        }
    }

    /// <summary>
    /// Stops only the timer; the current user is left as it is.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
