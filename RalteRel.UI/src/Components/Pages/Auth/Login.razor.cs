/*
 * Runs the login page: on start it reads the shop name from the first Settings row and prefills
 * the username from a JSON preferences file in the app data folder. On submit it checks the
 * fields, calls Auth.LoginAsync with the trimmed username and collects any failures in _errors. On
 * success it rewrites the preferences file and navigates to either the password-change page or the
 * dashboard.
 */
using RalteRel.Core.Abstractions;
using RalteRel.Core.Entities;
using RalteRel.Data;
using RalteRel.Shared.Constants;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace RalteRel.UI.Components.Pages.Auth;

public partial class Login
{
    private const string Version = "1.0";

    private string _username = string.Empty;
    private string _password = string.Empty;
    private bool _rememberMe;
    private bool _showPassword;
    private bool _isLoading;
    private string _shopName = string.Empty;

    private ElementReference _usernameField;
    private readonly List<string> _errors = new();

    [Inject] private ILogger<Login> Logger { get; set; } = default!;
    [Inject] private RalteRelDbContext Db { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAuthenticationService Auth { get; set; } = default!;

    private static string PrefsPath =>
        Path.Combine(AppPaths.AppDataRoot, "user-preferences.json");

    protected override async Task OnInitializedAsync()
    {
        // If there is no Settings row, the shop name is empty.
        var settings = await Db.Settings.AsNoTracking().FirstOrDefaultAsync();
        _shopName = settings?.ShopName ?? string.Empty;

        var prefs = LoadPrefs();
        // Remember-me starts checked only when a saved username exists, so logging in again keeps
        // saving it.
        if (!string.IsNullOrEmpty(prefs?.LastUsername))
        {
            _username = prefs.LastUsername;
            _rememberMe = true;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // A focus failure is ignored and leaves the page usable.
            try { await _usernameField.FocusAsync(); }
            catch { /* not focusable yet */ }
        }
    }

    private async Task HandleSubmit()
    {
        _errors.Clear();

        if (string.IsNullOrWhiteSpace(_username))
            _errors.Add("اسم المستخدم مطلوب.");
        // Whitespace-only passwords pass this check, unlike usernames.
        if (string.IsNullOrEmpty(_password))
            _errors.Add("كلمة المرور مطلوبة.");

        // Both messages can be reported together, and Auth is not called.
        if (_errors.Count > 0) return;

        _isLoading = true;
        try
        {
            var result = await Auth.LoginAsync(_username.Trim(), _password);

            if (!result.Success)
            {
                _errors.AddRange(result.Errors);
                // The password is cleared and the username kept.
                _password = string.Empty;
                return;
            }

            // With remember-me unchecked, LastUsername is saved as null, so the next LoadPrefs
            // gives no prefill.
            SavePrefs(new Prefs(_rememberMe ? _username.Trim() : null));

            var dest = result.MustChangePassword ? "/change-password" : "/dashboard";
            Nav.NavigateTo(dest, forceLoad: false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Login failed unexpectedly.");
            _errors.Add("حدث خطأ. تأكد من تشغيل قاعدة البيانات.");
        }
        finally
        {
            // This also runs on the early return, so the loading flag always resets.
            _isLoading = false;
        }
    }

    private static Prefs? LoadPrefs()
    {
        try
        {
            // A missing file, a read error or bad JSON all give null, meaning no prefill.
            if (!File.Exists(PrefsPath)) return null;
            return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(PrefsPath));
        }
        catch { return null; }
    }

    private static void SavePrefs(Prefs p)
    {
        // Write errors are ignored, so navigation still happens.
        try { File.WriteAllText(PrefsPath, JsonSerializer.Serialize(p)); }
        catch { /* non-critical */ }
    }

    private sealed record Prefs(string? LastUsername);
}
