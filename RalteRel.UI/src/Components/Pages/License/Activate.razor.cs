/*
 * Blazor page served at /license/activate that lets the user enter a license key or start a trial.
 * It builds its markup by hand in BuildRenderTree, reading the component's private fields for the
 * key, status, messages and busy flag. OnInitializedAsync loads the license status so the
 * read-only field can show the machine fingerprint. The two buttons call DoActivate and
 * StartTrial. Each one clears the old messages, sets the busy flag, calls the license service,
 * records an error or a success message, and on success waits briefly before navigating to
 * /dashboard.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Licensing;

namespace RalteRel.UI.Components.Pages.License;

[Route("/license/activate")]
public class Activate : ComponentBase
{
    /// <summary>
    /// Filled by the framework through [Inject] before initialization runs; the null! initializer
    /// only silences nullable warnings.
    /// </summary>
    [Inject] private ILicenseService LicenseSvc { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ILogger<Activate> Logger { get; set; } = null!;

    /// <summary>
    /// Stays null until GetStatusAsync finishes, and any render before then shows a dash in the
    /// fingerprint field.
    /// </summary>
    private LicenseStatus? _status;
    /// <summary>
    /// Two-way bound to the key input; it updates on every keystroke, not only on blur.
    /// </summary>
    private string _key = string.Empty;
    /// <summary>
    /// Each action clears both _error and _success at its start, so at most one of them is set at a
    /// time.
    /// </summary>
    private string? _error;
    private string? _success;
    /// <summary>
    /// While true, both buttons render disabled and the primary button shows its in-progress label.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Sequence numbers are fixed literals, and the diffing algorithm relies on them. Elements
    /// inside the conditional blocks get their own numbers so that adding or removing an alert
    /// doesn't shift the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "تفعيل الترخيص — مدير إكس");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mx-auth-page");
        builder.AddAttribute(6, "style", "background: var(--mx-paper);");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mx-auth-card");
        builder.AddAttribute(9, "style", "max-width: 560px;");
        builder.AddMarkupContent(10, "<h1 style=\"font-size: 22px; color: var(--mx-navy-950); margin: 0 0 6px 0;\">تفعيل ترخيص مدير إكس</h1>\n        ");
        builder.AddMarkupContent(11, "<p style=\"font-size: 13px; color: var(--mx-steel-700); margin: 0 0 24px 0;\">\n            أدخل مفتاح الترخيص الذي حصلت عليه عند الشراء، أو ابدأ بفترة تجريبية مجانية لمدة 30 يوم.\n        </p>\n\n        ");

        // License key field
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "mx-form-field");
        builder.AddAttribute(14, "style", "color: var(--mx-navy-950);");
        builder.AddMarkupContent(15, "<label>مفتاح الترخيص</label>\n            ");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "text");
        builder.AddAttribute(18, "class", "mx-auth-input");
        builder.AddAttribute(19, "dir", "ltr");
        builder.AddAttribute(20, "placeholder", "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX");
        // 29 is the placeholder's length: five groups of five characters plus four hyphens.
        builder.AddAttribute(21, "maxlength", "29");
        builder.AddAttribute(22, "value", BindConverter.FormatValue(_key, culture: null));
        // The binder writes the input's string into _key. SetUpdatesAttributeName then marks
        // "value" as changed by this event, so the renderer doesn't overwrite the user's typing
        // with a stale value.
        builder.AddAttribute<ChangeEventArgs>(23, "oninput",
            EventCallback.Factory.CreateBinder(this, value => _key = value!, _key, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n            ");
        builder.AddMarkupContent(25, "<div style=\"font-size: 11px; color: var(--mx-steel-500); margin-top: 4px;\">\n                المفتاح مكوّن من 25 حرف على شكل خمس مجموعات.\n            </div>");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n\n        ");

        // Machine fingerprint field
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "mx-form-field");
        builder.AddAttribute(29, "style", "color: var(--mx-navy-950);");
        builder.AddMarkupContent(30, "<label>بصمة الجهاز</label>\n            ");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "type", "text");
        builder.AddAttribute(33, "class", "mx-auth-input");
        builder.AddAttribute(34, "dir", "ltr");
        builder.AddAttribute(35, "readonly");
        // Falls back to a dash while the status hasn't loaded or has no fingerprint.
        builder.AddAttribute(36, "value", _status?.Fingerprint ?? "—");
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n            ");
        builder.AddMarkupContent(38, "<div style=\"font-size: 11px; color: var(--mx-steel-500); margin-top: 4px;\">\n                للدعم الفني عند الحاجة.\n            </div>");
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "mx-auth-alert");
            builder.AddContent(41, _error);
            builder.CloseElement();
        }

        if (_success != null)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "mx-card");
            builder.AddAttribute(44, "style", "background: rgba(45,122,74,0.1); color: #1F4D33;\n                                        border: 1px solid rgba(45,122,74,0.3);");
            builder.AddContent(45, _success);
            builder.CloseElement();
        }

        // Actions
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "style", "display:flex; gap: 8px; margin-top: 16px;");

        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "type", "button");
        builder.AddAttribute(50, "class", "mx-button-primary");
        builder.AddAttribute(51, "style", "flex:1;");
        builder.AddAttribute<MouseEventArgs>(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoActivate));
        // The button is disabled only after a re-render that follows _busy being set, which
        // happens once the handler first awaits.
        builder.AddAttribute(53, "disabled", _busy);
        builder.AddContent(54, _busy ? "جاري التفعيل…" : "تفعيل");
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n            ");

        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "type", "button");
        builder.AddAttribute(58, "class", "mx-button-secondary");
        builder.AddAttribute<MouseEventArgs>(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartTrial));
        builder.AddAttribute(60, "disabled", _busy);
        builder.AddMarkupContent(61, "\n                ابدأ تجريبي 30 يوم\n            ");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(62, "\n\n        ");
        builder.AddMarkupContent(63, "<div style=\"margin-top: 16px; font-size: 12px; color: var(--mx-steel-600); text-align: center;\"><a href=\"/dashboard\" style=\"color: var(--mx-navy-950);\">العودة للرئيسية</a></div>");

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first render can happen before this await completes; the framework renders again once
    /// the status arrives.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _status = await LicenseSvc.GetStatusAsync();
    }

    private async Task DoActivate()
    {
        _busy = true; _error = null; _success = null;
        try
        {
            // The key is sent exactly as typed, with no trimming or format check here.
            var r = await LicenseSvc.ActivateAsync(_key);
            // All returned errors are joined with a " · " separator into one alert. The early
            // return still runs the finally block, so _busy is reset.
            if (!r.Success) { _error = string.Join(" · ", r.Errors); return; }
            _success = "تم التفعيل بنجاح! مرحباً بك في مدير إكس.";
            // Pauses 1200 ms before navigating. forceLoad false keeps the navigation client-side,
            // without a full page reload.
            await Task.Delay(1200);
            Nav.NavigateTo("/dashboard", forceLoad: false);
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the user only sees a short generic error
            // message.
            Logger.LogError(ex, "Activation failed.");
            _error = "حدث خطأ.";
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Follows the same busy, error and success steps as DoActivate but needs no key. Any error
    /// text comes from the service's result.
    /// </summary>
    private async Task StartTrial()
    {
        _busy = true; _error = null; _success = null;
        try
        {
            var r = await LicenseSvc.StartTrialAsync();
            if (!r.Success) { _error = string.Join(" · ", r.Errors); return; }
            _success = "تم تفعيل الفترة التجريبية لمدة 30 يوم.";
            await Task.Delay(1200);
            Nav.NavigateTo("/dashboard", forceLoad: false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Trial start failed.");
            _error = "حدث خطأ.";
        }
        finally { _busy = false; }
    }
}
