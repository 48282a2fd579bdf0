/*
 * Code-behind for the password change page. OnInitialized sends signed-out visitors to /login, and
 * HandleSubmit checks the three fields locally before calling the authentication service for the
 * signed-in user. Local and service errors both collect in _errors, and success moves to the
 * dashboard.
 */
using RalteRel.Business.Authentication;
using RalteRel.Core.Abstractions;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace RalteRel.UI.Components.Pages.Auth;

public partial class ChangePassword
{
    private string _current = string.Empty;
    private string _new = string.Empty;
    private string _confirm = string.Empty;
    private bool _isLoading;

    private readonly List<string> _errors = new();

    [Inject] private ILogger<ChangePassword> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAuthenticationService Auth { get; set; } = default!;
    [Inject] private CurrentUserService Session { get; set; } = default!;

    protected override void OnInitialized()
    {
        if (!Session.IsAuthenticated) Nav.NavigateTo("/login", replace: true);
    }

    private async Task HandleSubmit()
    {
        _errors.Clear();

        // Passwords are never trimmed, since spaces may be part of them.
        if (string.IsNullOrEmpty(_current))
            _errors.Add("كلمة المرور الحالية مطلوبة.");
        // The confirmation is compared only when a new password was typed, so a missing current
        // password and a mismatch can be reported together.
        if (string.IsNullOrEmpty(_new))
            _errors.Add("كلمة المرور الجديدة مطلوبة.");
        else if (_new != _confirm)
            _errors.Add("تأكيد كلمة المرور لا يطابق كلمة المرور الجديدة.");

        // Validation errors return before _isLoading is set and before the service is called.
        if (_errors.Count > 0) return;

        _isLoading = true;
        try
        {
            // If UserId is null, .Value throws; the catch below then shows the generic error.
            var result = await Auth.ChangePasswordAsync(Session.UserId!.Value, _current, _new);

            if (!result.Success)
            {
                _errors.AddRange(result.Errors);
                return;
            }

            Nav.NavigateTo("/dashboard", forceLoad: false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Password change failed unexpectedly.");
            _errors.Add("حدث خطأ. تأكد من تشغيل قاعدة البيانات.");
        }
        finally
        {
            // Reset in finally, so the page leaves its loading state on success, on service errors
            // and on exceptions.
            _isLoading = false;
        }
    }
}
