/*
 * Renders a customer's detail page by building the render tree by hand: a page title, then, inside
 * a view-permission gate, a header, a balance summary, an account statement and an optional
 * payment-collection dialog. Data enters through LoadAsync, which fetches the customer and then
 * its statement for the chosen range. Each click handler changes the private fields, and the
 * component re-renders from them. A range-filter click reloads only the statement, while a
 * successful collection closes the dialog and reloads everything, so the balance and statement
 * show the new payment. A version counter drops statement responses that arrive after a newer
 * request has started.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Parties;
using RalteRel.Core.Common;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;
using RalteRel.UI.Components.Authorization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace RalteRel.UI.Components.Pages.Customers;

/// <summary>
/// The guid constraint means only URLs whose last segment parses as a Guid reach this page, and
/// that value is bound to Id.
/// </summary>
[Route("/customers/{Id:guid}")]
public class Detail : ComponentBase
{
    /// <summary>
    /// Starts true so a render that happens while OnParametersSetAsync is still awaiting shows the
    /// loading message instead of the not-found card; LoadAsync sets it true again on each reload.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Null both before the first load and when the service finds no customer; BuildRenderTree
    /// tells these two cases apart only through _loading.
    /// </summary>
    private CustomerDetail? _detail;
    /// <summary>
    /// Rows for the selected range, replaced whole by ReloadStatementAsync; an empty list renders
    /// the no-movements message instead of a table.
    /// </summary>
    private List<StatementLine> _statement = new();
    private string _rangeKey = "month"; // "month" | "year"

    // Collect-payment dialog
    private bool _collectOpen;
    /// <summary>
    /// True while ConfirmCollect awaits the service. It disables both dialog buttons and swaps the
    /// confirm label, and a finally block clears it so no exit path leaves it set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Bound to the amount input with invariant culture, so a dot decimal separator parses whatever
    /// the server culture is; OpenCollect prefills it.
    /// </summary>
    private decimal _collectAmount;
    private PaymentMethod _collectMethod = PaymentMethod.Cash;
    private string _collectNotes = string.Empty;
    /// <summary>
    /// Null means no alert is drawn in the dialog; OpenCollect and ConfirmCollect both clear it
    /// before each attempt.
    /// </summary>
    private string? _collectError;

    [Parameter] public Guid Id { get; set; }

    [Inject] private ILogger<Detail> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ICustomerService Customers { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, not running counters,
    /// because the renderer diffs successive trees by them; computing them at run time or reusing
    /// one for a different element would make the diff match the wrong frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title shows the customer's name once loaded, otherwise a fixed fallback, followed by
        // a constant suffix.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _detail?.NameAr ?? "العميل");
            title.AddMarkupContent(3, " — مدير إكس");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        // The whole body, collect dialog included, is passed as child content of RequirePermission
        // with Customers.View, so whether any of it shows is left to that component.
        builder.OpenComponent<RequirePermission>(5);
        builder.AddComponentParameter(6, "Code", "Customers.View");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            // The loading check comes before the null check, so a missing customer is reported
            // only after LoadAsync has finished.
            if (_loading)
            {
                content.AddMarkupContent(8, "<div class=\"mx-empty\">جاري التحميل…</div>");
            }
            else if (_detail == null)
            {
                content.AddMarkupContent(9, "<div class=\"mx-error-card\">العميل غير موجود.</div>");
            }
            else
            {
                RenderHeader(content, _detail);
                RenderSummary(content, _detail);
                RenderStatement(content);
            }

            // The dialog is emitted after the page body so it stacks on top. The _detail check
            // keeps it hidden when there is no customer to collect from, for example after
            // navigating to an unknown Id while the flag is still set.
            if (_collectOpen && _detail != null)
                RenderCollectDialog(content, _detail);
        }));
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder b, CustomerDetail d)
    {
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "mx-page-header");

        b.OpenElement(12, "div");
        b.OpenElement(13, "h1");
        b.AddAttribute(14, "class", "mx-page-title");
        b.AddContent(15, d.NameAr);
        b.CloseElement();
        b.AddMarkupContent(16, "\n                ");
        b.OpenElement(17, "div");
        b.AddAttribute(18, "style", "color: var(--mx-steel-300); margin-top: 6px; font-size: 13px;");
        b.AddContent(19, d.Code);
        b.AddMarkupContent(20, " · ");
        b.AddContent(21, d.Phone ?? "—");
        b.AddMarkupContent(22, " · ");
        b.AddContent(23, d.Address ?? "—");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(24, "\n            ");

        b.OpenElement(25, "div");
        b.AddAttribute(26, "style", "display:flex; gap: 8px;");
        // Edit and collect sit inside a Customers.Edit gate, while the back button below is
        // outside it and is always rendered.
        b.OpenComponent<RequirePermission>(27);
        b.AddComponentParameter(28, "Code", "Customers.Edit");
        b.AddAttribute(29, "ChildContent", (RenderFragment)(actions =>
        {
            actions.OpenElement(30, "button");
            actions.AddAttribute(31, "type", "button");
            actions.AddAttribute(32, "class", "mx-button-secondary");
            actions.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoEdit));
            actions.AddMarkupContent(34, "تعديل");
            actions.CloseElement();
            actions.AddMarkupContent(35, "\n                    ");
            actions.OpenElement(36, "button");
            actions.AddAttribute(37, "type", "button");
            actions.AddAttribute(38, "class", "mx-button-primary");
            actions.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCollect));
            // Collecting is disabled unless the customer owes a positive balance; a zero or
            // negative (credit) balance leaves nothing to collect.
            actions.AddAttribute(40, "disabled", d.CurrentBalance.Amount <= 0);
            actions.AddMarkupContent(41, "\n                        تحصيل دفعة\n                    ");
            actions.CloseElement();
        }));
        b.CloseComponent();
        b.AddMarkupContent(42, "\n                ");
        b.OpenElement(43, "button");
        b.AddAttribute(44, "type", "button");
        b.AddAttribute(45, "class", "mx-button-secondary");
        b.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        b.AddMarkupContent(47, "رجوع");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderSummary(RenderTreeBuilder b, CustomerDetail d)
    {
        // Invariant culture keeps numbers and dates in one fixed format whatever the server
        // culture. N2 adds thousands separators and two decimals, so 1234.5 renders as 1,234.50.
        var inv = CultureInfo.InvariantCulture;

        b.OpenElement(48, "div");
        b.AddAttribute(49, "class", "mx-card");
        b.AddAttribute(50, "style", "margin-bottom: 16px;");
        b.OpenElement(51, "div");
        b.AddAttribute(52, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(160px, 1fr)); gap: 16px;");

        b.OpenElement(53, "div");
        b.AddMarkupContent(54, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">الرصيد</div>\n                    ");
        b.OpenElement(55, "div");
        // The colour follows the sign of the balance through BalanceColor, so 250 gives the danger
        // colour. The label below uses the same sign through BalanceLabel.
        b.AddAttribute(56, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700;\n                                color: "
            + BalanceColor(d.CurrentBalance.Amount) + ";");
        b.AddContent(57, d.CurrentBalance.Amount.ToString("N2", inv));
        b.AddMarkupContent(58, "\n                        ");
        b.AddContent(59, d.CurrentBalance.CurrencyCode);
        b.CloseElement();
        b.AddMarkupContent(60, "\n                    ");
        b.OpenElement(61, "div");
        b.AddAttribute(62, "style", "font-size: 11px; color: var(--mx-steel-500);");
        b.AddContent(63, BalanceLabel(d.CurrentBalance.Amount));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(64, "\n                ");

        b.OpenElement(65, "div");
        b.AddMarkupContent(66, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">إجمالي المشتريات</div>\n                    ");
        b.OpenElement(67, "div");
        b.AddAttribute(68, "style", "font-family: var(--mx-font-num); font-size: 18px;");
        b.AddContent(69, d.TotalPurchases.Amount.ToString("N2", inv));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(70, "\n                ");

        b.OpenElement(71, "div");
        b.AddMarkupContent(72, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">عدد الفواتير</div>\n                    ");
        b.OpenElement(73, "div");
        b.AddAttribute(74, "style", "font-family: var(--mx-font-num); font-size: 18px;");
        b.AddContent(75, d.InvoiceCount);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(76, "\n                ");

        b.OpenElement(77, "div");
        b.AddMarkupContent(78, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">آخر شراء</div>\n                    ");
        b.OpenElement(79, "div");
        // A null last-invoice time renders a dash. Otherwise the value is converted to the local
        // time zone of the process running the component before formatting.
        b.AddContent(80, d.LastInvoiceAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", inv) ?? "—");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(81, "\n                ");

        b.OpenElement(82, "div");
        b.AddMarkupContent(83, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">نقاط الولاء</div>\n                    ");
        b.OpenElement(84, "div");
        b.AddAttribute(85, "style", "font-family: var(--mx-font-num); font-size: 18px; color: var(--mx-gold-500);");
        b.AddContent(86, d.LoyaltyPoints);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Each range button sets _rangeKey and then awaits ReloadStatementAsync. Because the callback
    /// targets this component, it re-renders once that await completes and shows the new rows and
    /// highlight.
    /// </summary>
    private void RenderStatement(RenderTreeBuilder b)
    {
        var inv = CultureInfo.InvariantCulture;

        b.OpenElement(87, "div");
        b.AddAttribute(88, "class", "mx-card");

        b.OpenElement(89, "div");
        b.AddAttribute(90, "class", "mx-card-title");
        b.AddAttribute(91, "style", "display:flex; justify-content:space-between; align-items:center;");
        b.AddMarkupContent(92, "<span>كشف الحساب</span>\n                ");
        b.OpenElement(93, "div");
        b.AddAttribute(94, "style", "display:flex; gap: 8px; font-size: 12px;");
        b.OpenElement(95, "button");
        b.AddAttribute(96, "type", "button");
        // The active class marks whichever range _rangeKey holds. Any value other than "year"
        // loads this month, so "month" is the default for both the data and the highlight.
        b.AddAttribute(97, "class", "mx-quick-filter " + (_rangeKey == "month" ? "active" : ""));
        b.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            _rangeKey = "month";
            await ReloadStatementAsync();
        }));
        b.AddMarkupContent(99, "هذا الشهر");
        b.CloseElement();
        b.AddMarkupContent(100, "\n                    ");
        b.OpenElement(101, "button");
        b.AddAttribute(102, "type", "button");
        b.AddAttribute(103, "class", "mx-quick-filter " + (_rangeKey == "year" ? "active" : ""));
        b.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            _rangeKey = "year";
            await ReloadStatementAsync();
        }));
        b.AddMarkupContent(105, "هذه السنة");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // An empty list shows a message instead of an empty table, whether the range had no
        // entries or no statement was loaded.
        if (_statement.Count == 0)
        {
            b.AddMarkupContent(106, "<div class=\"mx-empty\" style=\"padding: 24px;\">لا توجد حركات في الفترة المحددة.</div>");
        }
        else
        {
            b.OpenElement(107, "div");
            b.AddAttribute(108, "style", "overflow:auto;");
            b.OpenElement(109, "table");
            b.AddAttribute(110, "class", "mx-table");
            b.AddMarkupContent(111, "<thead><tr><th>التاريخ</th>\n                                <th>المرجع</th>\n                                <th>الوصف</th>\n                                <th class=\"mx-num\">مدين</th>\n                                <th class=\"mx-num\">دائن</th>\n                                <th class=\"mx-num\">الرصيد</th></tr></thead>\n                        ");
            b.OpenElement(112, "tbody");
            // Every row reuses sequence numbers 113 to 135, which is how a loop is written by
            // hand; no keys are set, so the renderer matches rows by position.
            foreach (var line in _statement)
            {
                b.OpenElement(113, "tr");

                b.OpenElement(114, "td");
                b.AddContent(115, line.Date.ToLocalTime().ToString("yyyy-MM-dd HH:mm", inv));
                b.CloseElement();
                b.AddMarkupContent(116, "\n                                    ");

                b.OpenElement(117, "td");
                b.AddAttribute(118, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
                b.AddContent(119, line.Reference);
                b.CloseElement();
                b.AddMarkupContent(120, "\n                                    ");

                b.OpenElement(121, "td");
                b.AddContent(122, line.Description);
                b.CloseElement();
                b.AddMarkupContent(123, "\n                                    ");

                b.OpenElement(124, "td");
                b.AddAttribute(125, "class", "mx-num");
                // Debit and credit cells show a dash unless the amount is strictly positive, so
                // the unused side of an entry prints a dash instead of 0.00.
                b.AddContent(126, line.Debit.Amount > 0 ? line.Debit.Amount.ToString("N2", inv) : "—");
                b.CloseElement();
                b.AddMarkupContent(127, "\n                                    ");

                b.OpenElement(128, "td");
                b.AddAttribute(129, "class", "mx-num");
                b.AddContent(130, line.Credit.Amount > 0 ? line.Credit.Amount.ToString("N2", inv) : "—");
                b.CloseElement();
                b.AddMarkupContent(131, "\n                                    ");

                b.OpenElement(132, "td");
                b.AddAttribute(133, "class", "mx-num");
                // The running balance uses the same colour rule as the summary, so each row shows
                // whether the customer owed or was owed at that point.
                b.AddAttribute(134, "style", "font-weight: 600; color: " + BalanceColor(line.RunningBalance.Amount) + ";");
                b.AddContent(135, line.RunningBalance.Amount.ToString("N2", inv));
                b.CloseElement();

                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    private void RenderCollectDialog(RenderTreeBuilder b, CustomerDetail d)
    {
        const string fieldStyle = "color: var(--mx-navy-950);";

        b.OpenElement(136, "div");
        b.AddAttribute(137, "class", "mx-overlay");
        // Clicking the backdrop only clears _collectOpen; the entered values stay in the fields
        // until OpenCollect resets them.
        b.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _collectOpen = false; }));

        b.OpenElement(139, "div");
        b.AddAttribute(140, "class", "mx-dialog");
        b.AddAttribute(141, "style", "max-width: 460px;");
        // Stops clicks inside the dialog from bubbling to the overlay, whose handler would
        // otherwise close the dialog on every click in a field.
        b.AddEventStopPropagationAttribute(142, "onclick", true);

        b.OpenElement(143, "h2");
        b.AddAttribute(144, "class", "mx-dialog-title");
        b.AddMarkupContent(145, "تحصيل دفعة من ");
        b.AddContent(146, d.NameAr);
        b.CloseElement();
        b.AddMarkupContent(147, "\n                ");

        b.OpenElement(148, "div");
        b.AddAttribute(149, "style", "font-size: 13px; color: var(--mx-steel-700);");
        b.AddMarkupContent(150, "\n                    الرصيد المستحق: ");
        b.OpenElement(151, "b");
        b.AddContent(152, d.CurrentBalance.Amount.ToString("N2", CultureInfo.InvariantCulture));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(153, "\n                ");

        b.OpenElement(154, "div");
        b.AddAttribute(155, "class", "mx-form-field");
        b.AddAttribute(156, "style", fieldStyle);
        b.AddMarkupContent(157, "<label>المبلغ</label>\n                    ");
        b.OpenElement(158, "input");
        b.AddAttribute(159, "type", "number");
        // min and step shape the browser's number control, which steps in cents starting from
        // 0.01.
        b.AddAttribute(160, "min", "0.01");
        b.AddAttribute(161, "step", "0.01");
        b.AddAttribute(162, "class", "mx-auth-input");
        b.AddAttribute(163, "dir", "ltr");
        b.AddAttribute(164, "value", BindConverter.FormatValue(_collectAmount, CultureInfo.InvariantCulture));
        // The binder parses each input event into _collectAmount with invariant culture.
        // SetUpdatesAttributeName tells the renderer that this handler updates the value
        // attribute, so the typed text and the field stay in step.
        b.AddAttribute(165, "oninput", EventCallback.Factory.CreateBinder(this,
            (decimal value) => _collectAmount = value, _collectAmount, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(166, "\n                ");

        b.OpenElement(167, "div");
        b.AddAttribute(168, "class", "mx-form-field");
        b.AddAttribute(169, "style", fieldStyle);
        b.AddMarkupContent(170, "<label>طريقة الدفع</label>\n                    ");
        b.OpenElement(171, "select");
        b.AddAttribute(172, "style", "background:white; color: var(--mx-navy-950);\n                                   border: 1px solid var(--mx-steel-300); padding: 10px;\n                                   border-radius: var(--mx-radius-md);");
        // The option values and the bound value are both produced from PaymentMethod members, so
        // the change binder can parse the chosen option back into the enum.
        b.AddAttribute(173, "value", BindConverter.FormatValue(_collectMethod, null));
        b.AddAttribute(174, "onchange", EventCallback.Factory.CreateBinder<PaymentMethod>(this,
            value => _collectMethod = value, _collectMethod, null));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(175, "option");
        b.AddAttribute(176, "value", PaymentMethod.Cash);
        b.AddMarkupContent(177, "نقدي");
        b.CloseElement();
        b.AddMarkupContent(178, "\n                        ");
        b.OpenElement(179, "option");
        b.AddAttribute(180, "value", PaymentMethod.Card);
        b.AddMarkupContent(181, "بطاقة");
        b.CloseElement();
        b.AddMarkupContent(182, "\n                        ");
        b.OpenElement(183, "option");
        b.AddAttribute(184, "value", PaymentMethod.BankTransfer);
        b.AddMarkupContent(185, "تحويل");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(186, "\n                ");

        b.OpenElement(187, "div");
        b.AddAttribute(188, "class", "mx-form-field");
        b.AddAttribute(189, "style", fieldStyle);
        b.AddMarkupContent(190, "<label>ملاحظات</label>\n                    ");
        b.OpenElement(191, "input");
        b.AddAttribute(192, "type", "text");
        // maxlength caps the notes at 500 characters in the browser; the notes are sent as typed,
        // including an empty string.
        b.AddAttribute(193, "maxlength", "500");
        b.AddAttribute(194, "class", "mx-auth-input");
        b.AddAttribute(195, "value", BindConverter.FormatValue(_collectNotes, null));
        b.AddAttribute(196, "oninput", EventCallback.Factory.CreateBinder(this,
            (string value) => _collectNotes = value, _collectNotes, null));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        // Service errors or the generic failure message appear here, above the buttons, until the
        // next attempt clears them.
        if (_collectError != null)
        {
            b.OpenElement(197, "div");
            b.AddAttribute(198, "class", "mx-auth-alert");
            b.AddContent(199, _collectError);
            b.CloseElement();
        }

        b.OpenElement(200, "div");
        b.AddAttribute(201, "class", "mx-dialog-actions");
        b.OpenElement(202, "button");
        b.AddAttribute(203, "type", "button");
        b.AddAttribute(204, "class", "mx-button-secondary");
        b.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _collectOpen = false; }));
        // Both buttons are disabled while a save is running, so a second request cannot be started
        // from them.
        b.AddAttribute(206, "disabled", _busy);
        b.AddMarkupContent(207, "إلغاء");
        b.CloseElement();
        b.AddMarkupContent(208, "\n                    ");
        b.OpenElement(209, "button");
        b.AddAttribute(210, "type", "button");
        b.AddAttribute(211, "class", "mx-button-primary");
        b.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmCollect));
        b.AddAttribute(213, "disabled", _busy);
        b.AddContent(214, _busy ? "جاري الحفظ…" : "تأكيد");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The customer and the statement load whenever the Id parameter is set, so moving from one
    /// customer's page to another's reloads the reused page.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await LoadAsync();

    /// <summary>
    /// Fetches the customer first and only then its statement, because the statement call needs
    /// _detail.Id. The page shows the loading message until both complete.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _detail = await Customers.GetByIdAsync(Id);
        if (_detail != null) await ReloadStatementAsync();
        _loading = false;
    }

    /// <summary>
    /// Counts statement requests. Each call keeps its own number, and its result is stored only if
    /// no later call has raised the counter in the meantime.
    /// </summary>
    private int _loadVersion;
    private async Task ReloadStatementAsync()
    {
        if (_detail == null) return;
        var version = ++_loadVersion;
        // Any range key other than "year" falls back to the current month.
        DateRange range = _rangeKey == "year"
            ? DateRange.ThisYear()
            : DateRange.ThisMonth();
        var statement = await Customers.GetStatementAsync(_detail.Id, range);
        // For example, choosing the month starts version 1 and then choosing the year starts
        // version 2. If the month result arrives last, 1 differs from 2 and it is dropped, so the
        // rows match the highlighted button.
        if (version != _loadVersion) return;   // a newer load is under way
        _statement = statement;
    }

    /// <summary>
    /// Resets every dialog field so values from a cancelled attempt don't carry over, then prefills
    /// the amount with the outstanding balance. A balance of 150.00 prefills 150.00, while a null
    /// customer or a balance of zero or less prefills 0.
    /// </summary>
    private void OpenCollect()
    {
        _collectError = null;
        // With _detail null, the lifted comparison is false, so the null-forgiving access in the
        // true branch runs only when _detail exists.
        _collectAmount = _detail?.CurrentBalance.Amount > 0
            ? _detail!.CurrentBalance.Amount
            : 0;
        _collectMethod = PaymentMethod.Cash;
        _collectNotes = string.Empty;
        _collectOpen = true;
    }

    /// <summary>
    /// Sends the payment and reports back through _collectError. A failed result joins its messages
    /// with a middle dot, and an exception is logged while only a generic message is shown.
    /// </summary>
    private async Task ConfirmCollect()
    {
        if (_detail == null) return;
        _collectError = null;
        _busy = true;
        try
        {
            // The payment takes the currency of the customer's current balance, so the entered
            // amount is always read in that currency.
            var amount = new Money(_collectAmount, _detail.CurrentBalance.CurrencyCode);
            Result<Guid> result = await Customers.CollectPaymentAsync(
                new CollectPaymentRequest(_detail.Id, amount, _collectMethod, null, _collectNotes));
            if (!result.Success)
            {
                // The early return still runs the finally block, so _busy is cleared and the
                // dialog stays open showing the errors.
                _collectError = string.Join(" · ", result.Errors);
                return;
            }
            // The dialog is closed before reloading so the refreshed page, with its new balance
            // and statement, renders without it.
            _collectOpen = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Collect customer payment failed.");
            _collectError = "حدث خطأ.";
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The sign alone picks the colour, and exactly zero uses the neutral paper colour.
    /// </summary>
    private static string BalanceColor(decimal amount) => amount > 0
        ? "var(--mx-danger)"   // receivable: red
        : amount < 0
            ? "var(--mx-success)"  // payable: green
            : "var(--mx-paper)";

    /// <summary>
    /// Uses the same three-way sign split as BalanceColor, so label and colour agree for any
    /// amount.
    /// </summary>
    private static string BalanceLabel(decimal amount) => amount > 0
        ? "مدين (يجب على العميل)"
        : amount < 0
            ? "دائن (يجب على المحل)"
            : "مسوّى";

    /// <summary>
    /// Both navigations leave this page. GoEdit builds the edit URL from the route Id rather than
    /// from _detail, so it needs only the parameter.
    /// </summary>
    private void GoEdit() => Nav.NavigateTo($"/customers/{Id}/edit");
    private void GoBack() => Nav.NavigateTo("/customers");
}
