/*
 * Wraps every page in the application shell: a sidebar with the brand and NavMenu, a top bar with
 * an optional back button, the shop name, the user's name and role and a logout button, and then
 * the page body. OnInitializedAsync sends signed-out users to /login. Otherwise it loads the shop
 * name from the first Settings row, subscribes to session-expiry and navigation events, and sets
 * _authChecked, which gates both BuildRenderTree and OnAfterRenderAsync. After rendering, a
 * JavaScript idle-tracker module is started with a reference to this component so it can call
 * OnActivity. A SessionExpired event logs the user out and shows a dialog that leads back to
 * login, and DisposeAsync undoes the subscriptions and stops the tracker.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using RalteRel.Business.Authentication;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Entities;
using RalteRel.Data;

namespace RalteRel.UI.Components.Layout;

public class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime          JS       { get; set; } = null!;
    [Inject] private RalteRelDbContext     Db       { get; set; } = null!;
    [Inject] private NavigationManager   Nav      { get; set; } = null!;
    [Inject] private IAuthenticationService Auth { get; set; } = null!;
    [Inject] private ISessionService     SessionSvc { get; set; } = null!;
    /// <summary>
    /// Holds the signed-in user's identity, role and authentication flag, which are read on every
    /// render; SessionSvc is separate and carries the expiry event and activity reporting.
    /// </summary>
    [Inject] private CurrentUserService    Session  { get; set; } = null!;

    /// <summary>
    /// Added with AddMarkupContent, so it is inserted as raw HTML and not escaped; the SVG draws
    /// two crossing diagonal lines.
    /// </summary>
    private const string BrandMarkup =
        "<div class=\"mx-sidebar-brand\">" +
        "<svg class=\"mx-logo-x\" viewBox=\"0 0 32 32\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"3\" " +
        "stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">" +
        "<line x1=\"6\" y1=\"6\" x2=\"26\" y2=\"26\"></line>\n" +
        "<line x1=\"26\" y1=\"6\" x2=\"6\" y2=\"26\"></line></svg>\n" +
        "<span class=\"mx-brand-name\">مدير إكس</span></div>\n";

    /// <summary>
    /// The dash stays when there is no Settings row or its ShopName is null.
    /// </summary>
    private string _shopName = "—";

    /// <summary>
    /// Set only at the end of OnInitializedAsync for an authenticated user; while false, nothing
    /// renders and idle tracking is not started.
    /// </summary>
    private bool _authChecked;
    /// <summary>
    /// Shows the logout confirmation overlay; the logout button sets it, and cancel, a backdrop
    /// click or confirm clear it.
    /// </summary>
    private bool _confirmLogout;
    /// <summary>
    /// Set by OnSessionExpired and cleared by GoToLogin.
    /// </summary>
    private bool _sessionExpired;
    /// <summary>
    /// Recomputed by UpdateCanGoBack on initialisation and on every navigation.
    /// </summary>
    private bool _canGoBack;

    // Idle-tracking between render and dispose.
    private DotNetObjectReference<MainLayout>? _selfRef;
    /// <summary>
    /// Kept across failed start attempts so the module is imported only once; stopped and disposed
    /// in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _idleModule;
    private bool _idleStarted;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Render nothing until OnInitializedAsync has finished and the user is signed in, so the
        // shell never appears before the redirect to /login. After an idle timeout the session is
        // already cleared, but the shell is still drawn so the session-expired dialog shows.
        if (!_authChecked || (!Session.IsAuthenticated && !_sessionExpired)) return;

        // Sequence numbers are fixed literals so the diff can match elements between renders; the
        // conditional blocks have their own numbers, so showing or hiding the back button does not
        // shift its siblings.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-shell");

        // Sidebar: brand and navigation.
        builder.OpenElement(2, "aside");
        builder.AddAttribute(3, "class", "mx-sidebar");
        builder.AddMarkupContent(4, BrandMarkup);
        builder.OpenComponent<NavMenu>(5);
        builder.CloseComponent();
        builder.CloseElement();

        // Top bar: back button, shop name, user info and logout.
        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "mx-topbar");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", "display: flex; align-items: center; gap: 12px;");
        if (_canGoBack)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "mx-button-secondary");
            builder.AddAttribute(14, "style", "padding: 6px 12px; font-size: 13px; display: inline-flex; align-items: center; gap: 6px;");
            // Goes through GoBackAsync, which uses browser history rather than a fixed route.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBackAsync));
            builder.AddAttribute(16, "title", "رجوع");
            builder.AddMarkupContent(17, "<span style=\"font-size: 18px; line-height: 1;\">←</span>\n");
            builder.AddMarkupContent(18, "<span>رجوع</span>");
            builder.CloseElement();
        }
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "mx-topbar-shop");
        builder.AddContent(21, _shopName);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "style", "display:flex; align-items:center; gap: 16px;");

        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "style", "display:inline-flex; align-items:center; gap:8px; color: var(--mx-steel-300); font-size: 13px;");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "style", "color: var(--mx-paper);");
        // Falls back to Username when FullName is null.
        builder.AddContent(29, Session.FullName ?? Session.Username);
        builder.CloseElement();
        // The role and its separator are rendered only when a role name exists.
        var roleName = Session.RoleName;
        if (roleName != null)
        {
            builder.OpenElement(30, "span");
            builder.AddMarkupContent(31, "· ");
            builder.AddContent(32, roleName);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "type", "button");
        builder.AddAttribute(36, "class", "mx-button-secondary");
        builder.AddAttribute(37, "style", "padding: 6px 14px; font-size: 13px;");
        // Only opens the confirmation dialog; the actual logout happens in HandleLogout.
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmLogout = true; }));
        builder.AddContent(39, "تسجيل الخروج");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(41, "main");
        builder.AddAttribute(42, "class", "mx-main");
        builder.AddContent(43, Body);
        builder.CloseElement();

        builder.CloseElement();

        if (_confirmLogout)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "mx-overlay");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmLogout = false; }));
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "mx-dialog");
            // Stops clicks inside the dialog from bubbling to the overlay's handler, which would
            // close it.
            builder.AddEventStopPropagationAttribute(49, "onclick", true);
            builder.AddMarkupContent(50, "<h2 class=\"mx-dialog-title\">تسجيل الخروج</h2>\n");
            builder.AddMarkupContent(51, "<p style=\"margin:0;\">هل تريد تسجيل الخروج؟</p>\n");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "mx-dialog-actions");

            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "type", "button");
            builder.AddAttribute(56, "class", "mx-button-secondary");
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmLogout = false; }));
            builder.AddContent(58, "إلغاء");
            builder.CloseElement();

            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "mx-button-primary");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLogout));
            builder.AddContent(64, "تأكيد");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // This overlay has no backdrop handler, so only the button dismisses it.
        if (_sessionExpired)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "mx-overlay");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "mx-dialog");
            builder.AddMarkupContent(69, "<h2 class=\"mx-dialog-title\">انتهت الجلسة</h2>\n");
            builder.AddMarkupContent(70, "<p style=\"margin:0;\">\nتم تسجيل خروجك تلقائياً بسبب عدم النشاط. يرجى تسجيل الدخول مرة أخرى.\n</p>\n");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "mx-dialog-actions");
            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            builder.AddAttribute(75, "class", "mx-button-primary");
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLogin));
            builder.AddContent(77, "تسجيل الدخول");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// With replace: true, /login replaces the current history entry, so Back does not return to
    /// this page; _authChecked stays false, so nothing is drawn meanwhile.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!Session.IsAuthenticated)
        {
            Nav.NavigateTo("/login", forceLoad: false, replace: true);
            return;
        }

        // Read-only query with no ordering, so it takes whichever row the database returns first;
        // it yields null on an empty table.
        var settings = await Db.Settings.AsNoTracking().FirstOrDefaultAsync();
        _shopName = settings?.ShopName ?? "—";

        // Both subscriptions are removed in DisposeAsync.
        SessionSvc.SessionExpired += OnSessionExpired;
        Nav.LocationChanged += OnLocationChanged;
        UpdateCanGoBack();

        _authChecked = true;
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // InvokeAsync moves the re-render onto the component's dispatcher, because the event may
        // be raised outside it; the returned task is discarded.
        UpdateCanGoBack();
        // Re-render to reveal/hide the back button as the user moves between pages.
        _ = InvokeAsync(StateHasChanged);
    }

    private void UpdateCanGoBack()
    {
        // Normalise the path and drop trailing slashes to get a route key.
        var relative = "/" + new Uri(Nav.Uri).AbsolutePath.Trim('/');
        _canGoBack = !string.IsNullOrEmpty(relative)
            && relative != "/"
            && relative != "/dashboard"
            && relative != "/login"
            && relative != "/first-run";
    }

    /// <summary>
    /// Calls the browser's history.back through JS interop; any exception from the call falls back
    /// to the dashboard.
    /// </summary>
    private async Task GoBackAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("history.back");
        }
        catch
        {
            // Fallback: navigate to dashboard if the browser history route is unavailable.
            Nav.NavigateTo("/dashboard");
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, not just the first. The first render happens while
        // OnInitializedAsync is still awaiting the database, before _authChecked is set.
        // _idleStarted is set before the awaits, so a render arriving meanwhile starts no second
        // tracker; a failed start clears it, so the next render tries again with the same module
        // and reference.
        if (!_authChecked || _idleStarted) return;
        _idleStarted = true;

        try
        {
            // ??= reuses the module and reference from an earlier failed attempt instead of
            // creating new ones.
            _idleModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/idle-tracker.js");
            _selfRef    ??= DotNetObjectReference.Create(this);
            // The script receives the object reference so it can call OnActivity on this
            // component.
            await _idleModule.InvokeVoidAsync("start", _selfRef);
        }
        catch
        {
            // Idle tracking is best-effort.
            _idleStarted = false;
        }
    }

    /// <summary>
    /// Invoked from the idle-tracker script; each call is passed straight to SessionSvc.
    /// </summary>
    [JSInvokable]
    public void OnActivity()
    {
        SessionSvc.ReportActivity();
    }

    /// <summary>
    /// async void because it must match the event handler signature; InvokeAsync runs the logout
    /// and the state change on the renderer's dispatcher.
    /// </summary>
    private async void OnSessionExpired(object? sender, EventArgs e)
    {
        await InvokeAsync(async () =>
        {
            // A null UserId is passed as Guid.Empty.
            await Auth.LogoutAsync(Session.UserId ?? Guid.Empty);
            // Set after logout, so the render gate keeps the shell drawn for the dialog even
            // though the user is no longer authenticated.
            _sessionExpired = true;
            StateHasChanged();
        });
    }

    /// <summary>
    /// The user id is read before LogoutAsync runs, and the dialog flag is cleared before the
    /// await.
    /// </summary>
    private async Task HandleLogout()
    {
        var userId = Session.UserId ?? Guid.Empty;
        _confirmLogout = false;
        await Auth.LogoutAsync(userId);
        Nav.NavigateTo("/login", forceLoad: false, replace: true);
    }

    /// <summary>
    /// Clearing the flag first means that, with the session already gone, the render gate hides the
    /// shell as the app moves to /login.
    /// </summary>
    private void GoToLogin()
    {
        _sessionExpired = false;
        Nav.NavigateTo("/login", forceLoad: false, replace: true);
    }

    /// <summary>
    /// Unsubscribing keeps service and navigation events from reaching a disposed component.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        SessionSvc.SessionExpired -= OnSessionExpired;
        Nav.LocationChanged -= OnLocationChanged;

        if (_idleModule is not null)
        {
            // "stop" runs before the module is disposed; exceptions are swallowed, for example
            // when the browser connection is already gone.
            try
            {
                await _idleModule.InvokeVoidAsync("stop");
                await _idleModule.DisposeAsync();
            }
            catch
            {
                // Ignore — best-effort cleanup.
            }
        }

        // Released last, after the script has been told to stop.
        _selfRef?.Dispose();
    }
}
