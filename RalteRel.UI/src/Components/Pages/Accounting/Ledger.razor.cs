/*
 * Shows a ledger page for the account named by the route Guid. It loads the account, then that
 * account's ledger lines for the current month or year and its balance as of today, and builds all
 * markup by hand in the render tree. OnInitializedAsync fetches the account first and only then
 * calls ReloadAsync, which does nothing when no account was found. The two range buttons rewrite
 * _rangeKey and reload, and each render reads _rangeKey to mark the active button. The page
 * content is passed as child content of a RequirePermission component with the code
 * "Reports.View".
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RalteRel.Accounting;
using RalteRel.Core.Entities.Accounting;
using RalteRel.Core.ValueObjects;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Accounting;

/// <summary>
/// The ":guid" constraint routes only URLs whose last segment parses as a Guid, and that value
/// binds to Id.
/// </summary>
[Route("/accounting/ledger/{Id:guid}")]

/// <summary>
/// صفحة الأستاذ — كشف حساب تفصيلي لحساب واحد بنطاق زمني اختياري
/// والرصيد الحالي (as-of اليوم). يستدعي <see cref="IAccountService.GetLedgerAsync"/>
/// و<see cref="IAccountService.GetBalanceAsync"/>.
/// </summary>
public class Ledger : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IAccountService Accounts { get; set; } = null!;

    [Parameter] public System.Guid Id { get; set; }

    /// <summary>
    /// Null both before loading finishes and when GetByIdAsync returns nothing; RenderContent tells
    /// the two cases apart through _loading.
    /// </summary>
    private Account? _account;
    /// <summary>
    /// Starts true so that any render before OnInitializedAsync finishes shows the loading message
    /// rather than "account not found".
    /// </summary>
    private bool _loading = true;
    private List<AccountLedgerLine> _lines = new();
    /// <summary>
    /// Keeps its default until ReloadAsync runs with a found account; when the account is missing
    /// it is never displayed.
    /// </summary>
    private Money _currentBalance;

    /// <summary>
    /// Only "year" picks the yearly range in ReloadAsync; "month" or any other value falls back to
    /// the current month.
    /// </summary>
    private string _rangeKey = "month";

    /// <summary>
    /// PageTitle sets the browser title, and the whole ledger body is handed to RequirePermission
    /// as its ChildContent fragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "أستاذ — مدير إكس")));
        builder.CloseComponent();

        builder.OpenComponent<RequirePermission>(3);
        builder.AddComponentParameter(4, "Code", "Reports.View");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        // The loading check must come first, because _account is also null while loading and would
        // otherwise show the not-found card.
        if (_loading)
        {
            b.AddMarkupContent(10, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }
        if (_account is null)
        {
            b.AddMarkupContent(9, "<div class=\"mx-error-card\">الحساب غير موجود.</div>");
            return;
        }

        var account = _account;

        // رأس الصفحة: اسم الحساب ورمزه ونوعه وزر الرجوع
        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "mx-page-header");
        b.OpenElement(13, "div");
        b.OpenElement(14, "h1");
        b.AddAttribute(15, "class", "mx-page-title");
        b.AddContent(16, account.NameAr);
        b.CloseElement();
        b.OpenElement(17, "div");
        b.AddAttribute(18, "style", "color: var(--mx-steel-300); margin-top: 6px; font-size: 13px;");
        b.OpenElement(19, "span");
        b.AddAttribute(20, "style", "font-family: var(--mx-font-mono);");
        b.AddContent(21, account.Code);
        b.CloseElement();
        b.AddContent(22, " · ");
        b.AddContent(23, account.AccountType);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(24, "button");
        b.AddAttribute(25, "type", "button");
        b.AddAttribute(26, "class", "mx-button-secondary");
        b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        b.AddContent(28, "رجوع");
        b.CloseElement();
        b.CloseElement();

        // شريط الفترة والرصيد الحالي
        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "mx-card");
        b.AddAttribute(32, "style", "margin-bottom: 16px;");
        b.OpenElement(33, "div");
        b.AddAttribute(34, "style", "display:flex; gap: 16px; flex-wrap:wrap; align-items:center;");
        b.OpenElement(35, "div");
        b.AddAttribute(36, "style", "display:flex; gap: 8px;");
        b.OpenElement(37, "button");
        b.AddAttribute(38, "type", "button");
        // The space-separated class gets "active" only for the selected range, so exactly one of
        // the two buttons is highlighted.
        b.AddAttribute(39, "class", "mx-quick-filter " + (_rangeKey == "month" ? "active" : ""));
        // The callback is created with this component as its receiver, so Blazor re-renders the
        // page after the awaited reload completes and the new lines appear.
        b.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            _rangeKey = "month";
            await ReloadAsync();
        }));
        b.AddContent(41, "هذا الشهر");
        b.CloseElement();
        b.OpenElement(42, "button");
        b.AddAttribute(43, "type", "button");
        b.AddAttribute(44, "class", "mx-quick-filter " + (_rangeKey == "year" ? "active" : ""));
        b.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            _rangeKey = "year";
            await ReloadAsync();
        }));
        b.AddContent(46, "هذه السنة");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(47, "div");
        b.AddAttribute(48, "style", "margin-inline-start:auto; text-align: end;");
        b.AddMarkupContent(49, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">الرصيد الحالي</div>");
        b.OpenElement(50, "div");
        b.AddAttribute(51, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700; color: var(--mx-gold-500);");
        // Invariant "N2" gives two decimals with comma grouping regardless of user culture, e.g.
        // 1234.5 becomes "1,234.50".
        b.AddContent(52, _currentBalance.Amount.ToString("N2", CultureInfo.InvariantCulture));
        b.AddContent(53, " ");
        b.OpenElement(54, "span");
        b.AddAttribute(55, "style", "font-size: 12px; color: var(--mx-steel-300);");
        b.AddContent(56, _currentBalance.CurrencyCode);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // جدول الحركات
        b.OpenElement(60, "div");
        b.AddAttribute(61, "class", "mx-card");
        // An empty list, whether from a quiet period or a missing account, shows a single message
        // instead of an empty table.
        if (_lines.Count == 0)
        {
            b.AddMarkupContent(62, "<div class=\"mx-empty\" style=\"padding: 24px;\">لا توجد حركات في الفترة.</div>");
        }
        else
        {
            b.OpenElement(63, "div");
            b.AddAttribute(64, "style", "overflow:auto;");
            b.OpenElement(65, "table");
            b.AddAttribute(66, "class", "mx-table");
            b.AddMarkupContent(67,
                "<thead><tr><th>التاريخ</th><th>القيد</th><th>الوصف</th><th>المرجع</th>" +
                "<th class=\"mx-num\">مدين</th><th class=\"mx-num\">دائن</th><th class=\"mx-num\">الرصيد</th></tr></thead>");
            b.OpenElement(68, "tbody");
            // Rows appear in the order GetLedgerAsync returns them; the running balance column
            // assumes that order is meaningful.
            foreach (var line in _lines)
            {
                b.OpenElement(69, "tr");

                b.OpenElement(70, "td");
                // The date is converted to the local time zone of the process running the
                // component before formatting, so an entry near midnight UTC can show on the
                // neighbouring day.
                b.AddContent(71, line.Date.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                b.CloseElement();

                b.OpenElement(72, "td");
                b.AddAttribute(73, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
                b.AddContent(74, line.EntryNumber);
                b.CloseElement();

                b.OpenElement(75, "td");
                b.AddContent(76, line.Description);
                b.CloseElement();

                b.OpenElement(77, "td");
                b.AddAttribute(78, "style", "font-family: var(--mx-font-mono); font-size: 12px; color: var(--mx-steel-500);");
                b.AddContent(79, line.Reference ?? "—");
                b.CloseElement();

                b.OpenElement(80, "td");
                b.AddAttribute(81, "class", "mx-num");
                // Only a positive amount is printed; zero or negative shows a dash, so each row
                // normally fills just one of debit or credit.
                b.AddContent(82, line.Debit.Amount > 0m
                    ? line.Debit.Amount.ToString("N2", CultureInfo.InvariantCulture)
                    : "—");
                b.CloseElement();

                b.OpenElement(83, "td");
                b.AddAttribute(84, "class", "mx-num");
                b.AddContent(85, line.Credit.Amount > 0m
                    ? line.Credit.Amount.ToString("N2", CultureInfo.InvariantCulture)
                    : "—");
                b.CloseElement();

                b.OpenElement(86, "td");
                b.AddAttribute(87, "class", "mx-num");
                b.AddAttribute(88, "style", "font-weight: 600;");
                // Unlike debit and credit, the running balance is always printed, including zero
                // and negative values.
                b.AddContent(89, line.RunningBalance.Amount.ToString("N2", CultureInfo.InvariantCulture));
                b.CloseElement();

                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Loaded once per component instance; changing the range reloads lines and balance but
        // never refetches the account.
        _account = await Accounts.GetByIdAsync(Id);
        await ReloadAsync();
        _loading = false;
    }

    private async Task ReloadAsync()
    {
        // Without an account there is nothing to query, so _lines stays empty and the balance
        // stays at its default.
        if (_account is null) return;
        var range = _rangeKey == "year" ? DateRange.ThisYear() : DateRange.ThisMonth();
        _lines = await Accounts.GetLedgerAsync(Id, range);

        // The balance is taken as of today's local date regardless of the chosen range, so
        // switching between month and year does not change the header figure.
        var today = System.DateOnly.FromDateTime(System.DateTime.Today);
        _currentBalance = await Accounts.GetBalanceAsync(Id, today);
    }

    private void GoBack()
    {
        // Always goes to the chart of accounts page rather than back through browser history.
        Nav.NavigateTo("/accounting/chart");
    }
}
