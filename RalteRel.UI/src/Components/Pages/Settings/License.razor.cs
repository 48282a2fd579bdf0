/*
 * Renders the license settings page for users with the "License.Activate" permission.
 * OnInitializedAsync loads the status once from the license service, and a loading placeholder
 * shows until it arrives. After that, a status card shows whether the license is active, trial or
 * inactive, with a matching accent color. The card includes the tier, days remaining or a
 * permanent marker, the masked key, expiry, device fingerprint and any reason text. A single
 * button sends the user to the activation page.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RalteRel.Licensing;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Settings;

[Route("/settings/license")]
public class License : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILicenseService LicenseSvc { get; set; } = default!;

    /// <summary>
    /// Null until OnInitializedAsync completes; the render fragment uses null as the loading
    /// signal.
    /// </summary>
    private LicenseStatus? _status;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "الترخيص — مدير إكس")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        // All page content below the title is the ChildContent of RequirePermission, gated on the
        // "License.Activate" code.
        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "License.Activate");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(7, "<div class=\"mx-page-header\"><div><h1 class=\"mx-page-title\">الترخيص</h1></div></div>");
            // Returning from the fragment lambda only ends the page content early;
            // RequirePermission is still closed by the outer builder.
            if (_status is null)
            {
                content.AddMarkupContent(8, "<div class=\"mx-empty\">جاري التحميل…</div>");
                return;
            }

            var status = _status;
            // A trial counts as active but gets the warning color. A full active license gets
            // success, and anything inactive gets danger whatever its trial flag. The label below
            // follows the same three cases.
            var accent = status.IsActive
                ? (status.IsTrial ? "var(--mx-warning)" : "var(--mx-success)")
                : "var(--mx-danger)";
            var stateLabel = status.IsActive
                ? (status.IsTrial ? "فترة تجريبية" : "ترخيص فعّال")
                : "غير فعّال";

            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", "mx-card");
            content.AddAttribute(11, "style", "margin-bottom: 16px; border-left: 4px solid " + accent + ";");

            content.OpenElement(12, "div");
            content.AddAttribute(13, "style", "display:flex; justify-content:space-between; align-items:center;");
            content.OpenElement(14, "h3");
            content.AddAttribute(15, "style", "margin: 0; font-size: 16px;");
            content.AddContent(16, stateLabel);
            content.AddMarkupContent(17, " — ");
            content.AddContent(18, TierLabel(status.Tier));
            content.CloseElement();
            // int.MaxValue works as the no-expiry marker: any smaller value is printed as a day
            // count, and int.MaxValue shows the permanent label.
            if (status.DaysRemaining < int.MaxValue)
            {
                content.OpenElement(19, "span");
                content.AddAttribute(20, "style", "font-size: 12px; color: " + accent + ";");
                content.AddContent(21, status.DaysRemaining);
                content.AddMarkupContent(22, " يوم متبقّي");
                content.CloseElement();
            }
            else
            {
                content.OpenElement(23, "span");
                content.AddAttribute(24, "style", "font-size: 12px; color: " + accent + ";");
                content.AddMarkupContent(25, "دائم");
                content.CloseElement();
            }
            content.CloseElement();
            content.AddMarkupContent(26, "\n\n            ");

            content.OpenElement(27, "div");
            content.AddAttribute(28, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(220px, 1fr)); gap: 12px; margin-top: 16px;");

            content.OpenElement(29, "div");
            content.AddMarkupContent(30, "<div style=\"color: var(--mx-steel-400); font-size: 11px;\">المفتاح</div>\n                    ");
            content.OpenElement(31, "div");
            content.AddAttribute(32, "style", "font-family: var(--mx-font-mono); font-size: 13px;");
            content.AddContent(33, status.MaskedKey);
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(34, "\n                ");

            content.OpenElement(35, "div");
            content.AddMarkupContent(36, "<div style=\"color: var(--mx-steel-400); font-size: 11px;\">الانتهاء</div>\n                    ");
            content.OpenElement(37, "div");
            // A missing expiry date shows a dash. A present one is converted to local time and
            // printed in a fixed invariant-culture date pattern.
            content.AddContent(38, status.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—");
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(39, "\n                ");

            content.OpenElement(40, "div");
            content.AddMarkupContent(41, "<div style=\"color: var(--mx-steel-400); font-size: 11px;\">بصمة الجهاز</div>\n                    ");
            content.OpenElement(42, "div");
            content.AddAttribute(43, "style", "font-family: var(--mx-font-mono); font-size: 11px; word-break: break-all;");
            content.AddContent(44, status.Fingerprint);
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();

            // The reason block appears only when the status carries a reason string.
            if (status.Reason != null)
            {
                content.OpenElement(45, "div");
                content.AddAttribute(46, "class", "mx-auth-alert");
                content.AddAttribute(47, "style", "margin-top: 12px;");
                content.AddContent(48, status.Reason);
                content.CloseElement();
            }
            content.CloseElement();

            content.OpenElement(49, "div");
            content.AddAttribute(50, "style", "display:flex; gap: 8px;");
            content.OpenElement(51, "button");
            content.AddAttribute(52, "type", "button");
            content.AddAttribute(53, "class", "mx-button-primary");
            // The same activation route serves both cases; only the button label changes, based on
            // whether the license is active.
            content.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/license/activate")));
            content.AddContent(55, status.IsActive ? "تغيير المفتاح" : "تفعيل ترخيص");
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        _status = await LicenseSvc.GetStatusAsync();
    }

    /// <summary>
    /// Only the trial tier gets a translated label, and the others use their English names. Any
    /// enum value not listed falls back to its ToString name instead of throwing.
    /// </summary>
    private static string TierLabel(LicenseTier t) => t switch
    {
        LicenseTier.Trial => "تجريبي",
        LicenseTier.Basic => "Basic",
        LicenseTier.Standard => "Standard",
        LicenseTier.Pro => "Pro",
        _ => t.ToString(),
    };
}
