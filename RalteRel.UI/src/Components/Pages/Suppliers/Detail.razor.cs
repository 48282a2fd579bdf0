/*
 * Shows one supplier, loaded by the route Id, behind the "Suppliers.View" gate: a header with
 * actions, a balance summary, a statement table for this month or this year, and a pay dialog.
 * OnInitializedAsync calls LoadAsync, which fetches the supplier and, only if it is found, its
 * statement through ReloadStatementAsync. The range buttons change _rangeKey and reload only the
 * statement. OpenPay fills the dialog fields, and ConfirmPay sends them to ISupplierService. On
 * success it closes the dialog and calls LoadAsync again, so the balance, totals and statement all
 * show the payment. The render methods only read the private fields; the handlers change them.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Parties;
using RalteRel.Core.Common;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Suppliers;

/// <summary>
/// One supplier: its data and balance, the statement over this month or this year, and paying
/// the supplier. The supplier-side twin of the customer page.
/// </summary>
[Route("/suppliers/{Id:guid}")]
public class Detail : ComponentBase
{
    /// <summary>
    /// Starts as true so the first render shows the loading message. LoadAsync sets it to false
    /// even when no supplier is found, and that is what leads to the not-found card.
    /// </summary>
    private bool _loading = true;
    private SupplierDetail? _detail;
    private List<StatementLine> _statement = new();
    /// <summary>
    /// ReloadStatementAsync treats any value other than "year" as this month. RenderStatement also
    /// compares it to mark the active filter button.
    /// </summary>
    private string _rangeKey = "month"; // "month" | "year"

    // Pay-supplier dialog
    private bool _payOpen;
    /// <summary>
    /// While ConfirmPay runs, this disables both dialog buttons and changes the confirm label.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Entered without a currency; ConfirmPay pairs it with the currency code of the supplier's
    /// current balance.
    /// </summary>
    private decimal _payAmount;
    private PaymentMethod _payMethod = PaymentMethod.Cash;
    private string _payNotes = string.Empty;
    private string? _payError;

    /// <summary>
    /// Bound from the {Id:guid} route segment. LoadAsync uses it for the fetch and GoEdit uses it
    /// for the edit link.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    [Inject] private ILogger<Detail> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISupplierService Suppliers { get; set; } = default!;

    /// <summary>
    /// The title falls back to generic text until _detail is loaded. All body content, including
    /// the dialog, is emitted only where RequirePermission emits its child content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _detail?.NameAr ?? "المورد");
            title.AddMarkupContent(3, " — مدير إكس");
        }));
        builder.CloseComponent();

        builder.OpenComponent<RequirePermission>(5);
        builder.AddComponentParameter(6, "Code", "Suppliers.View");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            if (_loading)
            {
                content.AddMarkupContent(8, "<div class=\"mx-empty\">جاري التحميل…</div>");
            }
            else if (_detail == null)
            {
                content.AddMarkupContent(9, "<div class=\"mx-error-card\">المورد غير موجود.</div>");
            }
            else
            {
                RenderHeader(content, _detail);
                RenderSummary(content, _detail);
                RenderStatement(content);
            }

            // The dialog is checked after the three-way branch, so it is added below the main
            // content. The _detail check keeps RenderPayDialog from getting null.
            if (_payOpen && _detail != null)
                RenderPayDialog(content, _detail);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Phone and address fall back to "—" when null. Edit and pay sit inside a nested
    /// "Suppliers.Edit" gate, so a user without that code sees only the back button.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder b, SupplierDetail d)
    {
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "mx-page-header");

        b.OpenElement(12, "div");
        b.OpenElement(13, "h1");
        b.AddAttribute(14, "class", "mx-page-title");
        b.AddContent(15, d.NameAr);
        b.CloseElement();
        b.OpenElement(17, "div");
        b.AddAttribute(18, "style", "color: var(--mx-steel-300); margin-top: 6px; font-size: 13px;");
        b.AddContent(19, d.Code);
        b.AddMarkupContent(20, " · ");
        b.AddContent(21, d.Phone ?? "—");
        b.AddMarkupContent(22, " · ");
        b.AddContent(23, d.Address ?? "—");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(25, "div");
        b.AddAttribute(26, "style", "display:flex; gap: 8px;");
        b.OpenComponent<RequirePermission>(27);
        b.AddComponentParameter(28, "Code", "Suppliers.Edit");
        b.AddAttribute(29, "ChildContent", (RenderFragment)(actions =>
        {
            actions.OpenElement(30, "button");
            actions.AddAttribute(31, "type", "button");
            actions.AddAttribute(32, "class", "mx-button-secondary");
            actions.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoEdit));
            actions.AddMarkupContent(34, "تعديل");
            actions.CloseElement();
            actions.OpenElement(36, "button");
            actions.AddAttribute(37, "type", "button");
            actions.AddAttribute(38, "class", "mx-button-primary");
            // OpenPay resets the dialog fields before showing it, so nothing from an earlier
            // attempt carries over.
            actions.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPay));
            // Paying is offered only when the shop owes the supplier something.
            actions.AddAttribute(40, "disabled", d.CurrentBalance.Amount <= 0);
            actions.AddMarkupContent(41, "سداد دفعة");
            actions.CloseElement();
        }));
        b.CloseComponent();
        b.OpenElement(43, "button");
        b.AddAttribute(44, "type", "button");
        b.AddAttribute(45, "class", "mx-button-secondary");
        b.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        b.AddMarkupContent(47, "رجوع");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Shows four tiles. Only the balance gets a currency code and a sign-based color and label;
    /// total purchases shows the bare amount. All numbers use the invariant culture, so 1500 shows
    /// as "1,500.00".
    /// </summary>
    private void RenderSummary(RenderTreeBuilder b, SupplierDetail d)
    {
        var inv = CultureInfo.InvariantCulture;

        b.OpenElement(48, "div");
        b.AddAttribute(49, "class", "mx-card");
        b.AddAttribute(50, "style", "margin-bottom: 16px;");
        b.OpenElement(51, "div");
        b.AddAttribute(52, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(160px, 1fr)); gap: 16px;");

        b.OpenElement(53, "div");
        b.AddMarkupContent(54, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">الرصيد</div>");
        b.OpenElement(55, "div");
        b.AddAttribute(56, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700; color: "
            + BalanceColor(d.CurrentBalance.Amount) + ";");
        b.AddContent(57, d.CurrentBalance.Amount.ToString("N2", inv));
        b.AddMarkupContent(58, " ");
        b.AddContent(59, d.CurrentBalance.CurrencyCode);
        b.CloseElement();
        b.OpenElement(61, "div");
        b.AddAttribute(62, "style", "font-size: 11px; color: var(--mx-steel-500);");
        b.AddContent(63, BalanceLabel(d.CurrentBalance.Amount));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(65, "div");
        b.AddMarkupContent(66, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">إجمالي المشتريات</div>");
        b.OpenElement(67, "div");
        b.AddAttribute(68, "style", "font-family: var(--mx-font-num); font-size: 18px;");
        b.AddContent(69, d.TotalPurchases.Amount.ToString("N2", inv));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(71, "div");
        b.AddMarkupContent(72, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">عدد الفواتير</div>");
        b.OpenElement(73, "div");
        b.AddAttribute(74, "style", "font-family: var(--mx-font-num); font-size: 18px;");
        b.AddContent(75, d.InvoiceCount);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(77, "div");
        b.AddMarkupContent(78, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">آخر فاتورة</div>");
        b.OpenElement(79, "div");
        // LastInvoiceAt is nullable. A supplier with no invoices shows "—", and otherwise the time
        // is shifted to local time before formatting.
        b.AddContent(80, d.LastInvoiceAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", inv) ?? "—");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The card title holds the two range buttons. The body is either the empty message or the
    /// table of _statement lines with a running balance.
    /// </summary>
    private void RenderStatement(RenderTreeBuilder b)
    {
        var inv = CultureInfo.InvariantCulture;

        b.OpenElement(87, "div");
        b.AddAttribute(88, "class", "mx-card");

        b.OpenElement(89, "div");
        b.AddAttribute(90, "class", "mx-card-title");
        b.AddAttribute(91, "style", "display:flex; justify-content:space-between; align-items:center;");
        b.AddMarkupContent(92, "<span>كشف الحساب</span>");
        b.OpenElement(93, "div");
        b.AddAttribute(94, "style", "display:flex; gap: 8px; font-size: 12px;");
        b.OpenElement(95, "button");
        b.AddAttribute(96, "type", "button");
        // Only the button whose key matches _rangeKey gets "active". The other keeps a trailing
        // space in its class, which has no effect.
        b.AddAttribute(97, "class", "mx-quick-filter " + (_rangeKey == "month" ? "active" : ""));
        // Only the statement is reloaded here. The header and summary keep the values from the
        // last LoadAsync.
        b.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(async () =>
        {
            _rangeKey = "month";
            await ReloadStatementAsync();
        })));
        b.AddMarkupContent(99, "هذا الشهر");
        b.CloseElement();
        b.OpenElement(101, "button");
        b.AddAttribute(102, "type", "button");
        b.AddAttribute(103, "class", "mx-quick-filter " + (_rangeKey == "year" ? "active" : ""));
        b.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(async () =>
        {
            _rangeKey = "year";
            await ReloadStatementAsync();
        })));
        b.AddMarkupContent(105, "هذه السنة");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The empty message shows for either range whenever the service returns no lines.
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
            b.AddMarkupContent(111, "<thead><tr><th>التاريخ</th><th>المرجع</th><th>الوصف</th><th class=\"mx-num\">مدين</th><th class=\"mx-num\">دائن</th><th class=\"mx-num\">الرصيد</th></tr></thead>");
            b.OpenElement(112, "tbody");
            foreach (var line in _statement)
            {
                b.OpenElement(113, "tr");

                b.OpenElement(114, "td");
                b.AddContent(115, line.Date.ToLocalTime().ToString("yyyy-MM-dd HH:mm", inv));
                b.CloseElement();

                b.OpenElement(117, "td");
                b.AddAttribute(118, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
                b.AddContent(119, line.Reference);
                b.CloseElement();

                b.OpenElement(121, "td");
                b.AddContent(122, line.Description);
                b.CloseElement();

                b.OpenElement(124, "td");
                b.AddAttribute(125, "class", "mx-num");
                // Only amounts above zero are printed. A line with debit 0 and credit 200 shows
                // "—" under debit and "200.00" under credit; zero or negative amounts both become
                // "—".
                b.AddContent(126, line.Debit.Amount > 0 ? line.Debit.Amount.ToString("N2", inv) : "—");
                b.CloseElement();

                b.OpenElement(128, "td");
                b.AddAttribute(129, "class", "mx-num");
                b.AddContent(130, line.Credit.Amount > 0 ? line.Credit.Amount.ToString("N2", inv) : "—");
                b.CloseElement();

                b.OpenElement(132, "td");
                b.AddAttribute(133, "class", "mx-num");
                // Each running balance uses the same sign-to-color rule as the balance in the
                // summary.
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

    /// <summary>
    /// Renders a modal made of a backdrop and an inner panel. The inputs are two-way bound to the
    /// _pay fields through binders, and the confirm button calls ConfirmPay.
    /// </summary>
    private void RenderPayDialog(RenderTreeBuilder b, SupplierDetail d)
    {
        const string fieldStyle = "color: var(--mx-navy-950);";

        b.OpenElement(136, "div");
        b.AddAttribute(137, "class", "mx-overlay");
        // A click on the backdrop closes the dialog but leaves the fields as they are; OpenPay
        // resets them the next time it opens.
        b.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _payOpen = false; }));

        b.OpenElement(139, "div");
        b.AddAttribute(140, "class", "mx-dialog");
        b.AddAttribute(141, "style", "max-width: 460px;");
        // Clicks inside the panel stop here, so they do not reach the backdrop handler and close
        // the dialog.
        b.AddEventStopPropagationAttribute(142, "onclick", true);

        b.OpenElement(143, "h2");
        b.AddAttribute(144, "class", "mx-dialog-title");
        b.AddMarkupContent(145, "سداد دفعة لـ ");
        b.AddContent(146, d.NameAr);
        b.CloseElement();

        b.OpenElement(148, "div");
        b.AddAttribute(149, "style", "font-size: 13px; color: var(--mx-steel-700);");
        b.AddMarkupContent(150, "الرصيد المستحق: ");
        b.OpenElement(151, "b");
        b.AddContent(152, d.CurrentBalance.Amount.ToString("N2", CultureInfo.InvariantCulture));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(154, "div");
        b.AddAttribute(155, "class", "mx-form-field");
        b.AddAttribute(156, "style", fieldStyle);
        b.AddMarkupContent(157, "<label>المبلغ</label>");
        b.OpenElement(158, "input");
        b.AddAttribute(159, "type", "number");
        // min and step only constrain the browser control. ConfirmPay sends whatever value was
        // bound, and any rejection comes back as result errors shown in the dialog.
        b.AddAttribute(160, "min", "0.01");
        b.AddAttribute(161, "step", "0.01");
        b.AddAttribute(162, "class", "mx-auth-input");
        b.AddAttribute(163, "dir", "ltr");
        // The invariant culture is used both to format and to parse, so the decimal separator is
        // always ".", whatever the UI culture: 12.5 shows and reads back as "12.5".
        b.AddAttribute(164, "value", BindConverter.FormatValue(_payAmount, CultureInfo.InvariantCulture));
        b.AddAttribute(165, "oninput", EventCallback.Factory.CreateBinder(this,
            (decimal value) => _payAmount = value, _payAmount, CultureInfo.InvariantCulture));
        // Tells the renderer that oninput updates "value", so a re-render does not overwrite what
        // the user is typing.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(167, "div");
        b.AddAttribute(168, "class", "mx-form-field");
        b.AddAttribute(169, "style", fieldStyle);
        b.AddMarkupContent(170, "<label>طريقة الدفع</label>");
        b.OpenElement(171, "select");
        b.AddAttribute(172, "style", "background:white; color: var(--mx-navy-950); border: 1px solid var(--mx-steel-300); padding: 10px; border-radius: var(--mx-radius-md);");
        // The enum is written as its name, and the selected option's value is parsed back into
        // PaymentMethod by the binder.
        b.AddAttribute(173, "value", BindConverter.FormatValue(_payMethod, null));
        b.AddAttribute(174, "onchange", EventCallback.Factory.CreateBinder<PaymentMethod>(this,
            value => _payMethod = value, _payMethod, null));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(175, "option");
        b.AddAttribute(176, "value", PaymentMethod.Cash);
        b.AddMarkupContent(177, "نقدي");
        b.CloseElement();
        b.OpenElement(179, "option");
        b.AddAttribute(180, "value", PaymentMethod.Card);
        b.AddMarkupContent(181, "بطاقة");
        b.CloseElement();
        b.OpenElement(183, "option");
        b.AddAttribute(184, "value", PaymentMethod.BankTransfer);
        b.AddMarkupContent(185, "تحويل");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(187, "div");
        b.AddAttribute(188, "class", "mx-form-field");
        b.AddAttribute(189, "style", fieldStyle);
        b.AddMarkupContent(190, "<label>ملاحظات</label>");
        b.OpenElement(191, "input");
        b.AddAttribute(192, "type", "text");
        // Limits typing in the browser only; the notes string goes to the request unchanged.
        b.AddAttribute(193, "maxlength", "500");
        b.AddAttribute(194, "class", "mx-auth-input");
        b.AddAttribute(195, "value", BindConverter.FormatValue(_payNotes, null));
        b.AddAttribute(196, "oninput", EventCallback.Factory.CreateBinder(this,
            (string value) => _payNotes = value, _payNotes, null));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        // Holds either the service's joined errors or the generic message set by the catch in
        // ConfirmPay.
        if (_payError != null)
        {
            b.OpenElement(197, "div");
            b.AddAttribute(198, "class", "mx-auth-alert");
            b.AddContent(199, _payError);
            b.CloseElement();
        }

        b.OpenElement(200, "div");
        b.AddAttribute(201, "class", "mx-dialog-actions");
        b.OpenElement(202, "button");
        b.AddAttribute(203, "type", "button");
        b.AddAttribute(204, "class", "mx-button-secondary");
        b.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _payOpen = false; }));
        // Cancel is blocked while saving, so the dialog cannot be closed during an in-flight
        // payment.
        b.AddAttribute(206, "disabled", _busy);
        b.AddMarkupContent(207, "إلغاء");
        b.CloseElement();
        b.OpenElement(209, "button");
        b.AddAttribute(210, "type", "button");
        b.AddAttribute(211, "class", "mx-button-primary");
        b.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmPay));
        b.AddAttribute(213, "disabled", _busy);
        b.AddContent(214, _busy ? "جاري الحفظ…" : "تأكيد");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance; later reloads come from the range buttons and ConfirmPay.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// Fetches the supplier by Id, then its statement only if the supplier exists. ConfirmPay calls
    /// this again after a payment, so the summary and statement are both fetched anew.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        // A null result leaves _statement as it was and makes the gate body show the not-found
        // card.
        _detail = await Suppliers.GetByIdAsync(Id);
        if (_detail != null) await ReloadStatementAsync();
        _loading = false;
    }

    /// <summary>
    /// Uses _detail.Id rather than the route Id. It does nothing before a supplier is loaded, which
    /// keeps the range buttons from querying without one.
    /// </summary>
    private async Task ReloadStatementAsync()
    {
        if (_detail == null) return;
        // Picks DateRange.ThisYear for "year" and DateRange.ThisMonth for every other key.
        DateRange range = _rangeKey == "year"
            ? DateRange.ThisYear()
            : DateRange.ThisMonth();
        _statement = await Suppliers.GetStatementAsync(_detail.Id, range);
    }

    /// <summary>
    /// Examples of the prefill: a balance of 350.75 gives 350.75, while a balance of -20 or 0 gives
    /// 0. If _detail is null, the lifted comparison is false and the amount is 0.
    /// </summary>
    private void OpenPay()
    {
        _payError = null;
        // Prefills the amount with the full balance owed to the supplier, or 0.
        _payAmount = _detail?.CurrentBalance.Amount > 0
            ? _detail!.CurrentBalance.Amount
            : 0;
        // The method and notes are reset on every open, as is the error above.
        _payMethod = PaymentMethod.Cash;
        _payNotes = string.Empty;
        _payOpen = true;
    }

    /// <summary>
    /// Does nothing without a loaded supplier. A failed result keeps the dialog open with the
    /// errors. An exception is logged and shown as a generic message. The finally block always
    /// clears _busy, whichever path ran.
    /// </summary>
    private async Task ConfirmPay()
    {
        if (_detail == null) return;
        _payError = null;
        _busy = true;
        try
        {
            // The payment takes the balance's currency, so the amount is always in the currency
            // the supplier's balance is kept in.
            var amount = new Money(_payAmount, _detail.CurrentBalance.CurrencyCode);
            Result<Guid> result = await Suppliers.PaySupplierAsync(
                new PaySupplierRequest(_detail.Id, amount, _payMethod, null, _payNotes));
            if (!result.Success)
            {
                _payError = string.Join(" · ", result.Errors);
                return;
            }
            // The dialog is closed before the reload, so it is already hidden when the refreshed
            // supplier and statement render.
            _payOpen = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Pay supplier failed.");
            _payError = "حدث خطأ.";
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Positive means the shop owes the supplier, negative means the supplier owes the shop, and
    /// zero is settled.
    /// </summary>
    private static string BalanceColor(decimal amount) => amount > 0
        ? "var(--mx-danger)"   // payable: red
        : amount < 0
            ? "var(--mx-success)"
            : "var(--mx-paper)";

    /// <summary>
    /// Uses the same sign rule as BalanceColor: 120 gets the label for money owed to the supplier,
    /// -30 the label for money the supplier holds for the shop, and 0 the settled label.
    /// </summary>
    private static string BalanceLabel(decimal amount) => amount > 0
        ? "دائن (مستحق للمورد)"
        : amount < 0
            ? "مدين (للمحل عند المورد)"
            : "مسوّى";

    /// <summary>
    /// The edit route reuses the route Id. Back always goes to the supplier list, not to the
    /// previous page in history.
    /// </summary>
    private void GoEdit() => Nav.NavigateTo($"/suppliers/{Id}/edit");
    private void GoBack() => Nav.NavigateTo("/suppliers");
}
