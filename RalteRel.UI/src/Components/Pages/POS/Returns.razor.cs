/*
 * Renders a point-of-sale returns page in code with RenderTreeBuilder, wrapped in a
 * RequirePermission component that is given the code Sales.Refund. The cashier submits an invoice
 * number, and LookupAsync loads a ReturnableInvoice from IReturnService after resetting all
 * per-invoice state. Each line that still has a returnable quantity gets an input whose value
 * SetReturnQty clamps into _returnQty, and EstimatedRefund recomputes the refund from that
 * dictionary on every render. ProcessAsync sends the positive quantities, the reason and the
 * refund method as a ProcessReturnRequest, then reloads the invoice through LookupAsync before it
 * shows the receipt message.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Sales.Returns;
using RalteRel.Shared.Enums;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.POS;

[Route("/pos/returns")]
public class Returns : ComponentBase
{
    /// <summary>
    /// Inline styles shared by the summary and options cards; SelectStyle keeps its embedded
    /// newline and indentation, which the browser treats as ordinary whitespace inside the style
    /// attribute.
    /// </summary>
    private const string FieldLabelStyle = "color: var(--mx-steel-600); font-size: 12px;";
    private const string CardStyle = "background: white; color: var(--mx-navy-950);";
    private const string FieldStyle = "color: var(--mx-navy-950);";
    private const string SelectStyle = "background:white; color: var(--mx-navy-950);\n                                       border: 1px solid var(--mx-steel-300); padding: 10px;\n                                       border-radius: var(--mx-radius-md);";

    [Inject] private ILogger<Returns> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IReturnService ReturnSvc { get; set; } = default!;

    private string _invoiceQuery = string.Empty;
    private ReturnableInvoice? _invoice;
    /// <summary>
    /// Quantity to return per invoice line, keyed by LineId. SetReturnQty is the only writer
    /// besides Clear, so every stored value lies between 0 and that line's MaxReturnable. Entries
    /// set back to 0 stay in the dictionary but are filtered out wherever quantities are counted or
    /// sent.
    /// </summary>
    private readonly Dictionary<Guid, decimal> _returnQty = new();
    private ReturnReason _reason = ReturnReason.CustomerRequest;
    private string _otherReason = string.Empty;
    private RefundMethod _refundMethod = RefundMethod.Cash;

    /// <summary>
    /// Errors from processing are a list because the service result can carry several messages,
    /// while a lookup failure is a single string shown above the invoice.
    /// </summary>
    private readonly List<string> _processErrors = new();
    private string? _lookupError;
    private ElementReference _searchField;
    /// <summary>
    /// True only while ProcessAsync awaits the service; it disables both action buttons and swaps
    /// the confirm label.
    /// </summary>
    private bool _processing = false;
    private string? _successMessage;

    /// <summary>
    /// Client-side preview of the refund, recomputed on every read. It takes the price actually
    /// received per unit as LineTotal divided by OriginalQuantity and rounds each line separately.
    /// For example, LineTotal 10.00 over 3 units with 1 returned gives 3.333… → 3.33, and with 2
    /// returned gives 6.666… → 6.67, so returning 1 then 2 in separate returns totals exactly
    /// 10.00.
    /// </summary>
    private decimal EstimatedRefund
    {
        get
        {
            if (_invoice is null) return 0m;
            decimal total = 0m;
            foreach (var line in _invoice.Lines)
            {
                // Skipping a zero original quantity avoids a DivideByZeroException in the
                // unit-price division below.
                if (line.OriginalQuantity == 0m) continue;
                // Lines without an entry, or with an entry of 0, add nothing to the total.
                if (!_returnQty.TryGetValue(line.LineId, out var qty) || qty <= 0m) continue;
                var unitReceived = line.LineTotal.Amount / line.OriginalQuantity;
                total += Math.Round(unitReceived * qty, 2, MidpointRounding.AwayFromZero);
            }
            return total;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each top-level frame uses fixed sequence numbers so the renderer's diff can match frames
        // across renders; 0 is reused inside the title fragment because a RenderFragment has its
        // own sequence space.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(0, "المرتجعات — مدير إكس")));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");

        // The whole page body is handed to RequirePermission as ChildContent, so whether
        // RenderPage appears at all is decided by that component.
        builder.OpenComponent<RequirePermission>(3);
        builder.AddComponentParameter(4, "Code", "Sales.Refund");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-pos-canvas");

        // Each helper runs inside its own region, which gives it a fresh sequence-number space;
        // that is why every Render method can start counting at 0 without colliding with the
        // numbers used here.
        builder.OpenRegion(2);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.AddMarkupContent(3, "\n\n        ");

        builder.OpenRegion(4);
        RenderSearch(builder);
        builder.CloseRegion();

        if (_lookupError != null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "mx-error-card");
            builder.AddContent(7, _lookupError);
            builder.CloseElement();
        }

        // The summary, lines, options, totals and actions exist only once an invoice is loaded;
        // the local copy passes a non-null reference into the helpers.
        if (_invoice is null)
        {
            builder.AddMarkupContent(8, "<div class=\"mx-pos-empty\">ادخل رقم الفاتورة لبدء الإرجاع.</div>");
        }
        else
        {
            var invoice = _invoice;

            builder.OpenRegion(9);
            RenderInvoiceSummary(builder, invoice);
            builder.CloseRegion();

            builder.OpenRegion(10);
            RenderLines(builder, invoice);
            builder.CloseRegion();

            builder.OpenRegion(11);
            RenderOptions(builder, invoice);
            builder.CloseRegion();

            builder.OpenRegion(12);
            RenderTotals(builder, invoice);
            builder.CloseRegion();

            builder.OpenRegion(13);
            RenderMessagesAndActions(builder, invoice);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-pos-header");
        builder.AddMarkupContent(2, "<div><h1>إرجاع فاتورة</h1>\n                <div class=\"mx-pos-meta\">ابحث برقم الفاتورة، اختر الأصناف، حدّد سبب وطريقة الاسترداد.</div></div>\n            ");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "mx-button-secondary");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToPos));
        builder.AddMarkupContent(7, "رجوع لنقطة البيع");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderSearch(RenderTreeBuilder builder)
    {
        // Submitting the form, for example with Enter in the search input, runs LookupAsync;
        // preventDefault stops the browser from posting and reloading the page.
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, LookupAsync));
        builder.AddEventPreventDefaultAttribute(2, "onsubmit", true);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mx-pos-search");

        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "text");
        builder.AddAttribute(7, "placeholder", "رقم الفاتورة (مثلاً S-2026-000123)…");
        builder.AddAttribute(8, "dir", "ltr");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(_invoiceQuery));
        // The binder copies the text into _invoiceQuery on every keystroke, so the value is
        // current when the form submits; SetUpdatesAttributeName tells the renderer that this
        // event changes the value attribute.
        builder.AddAttribute(10, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _invoiceQuery = value, _invoiceQuery));
        builder.SetUpdatesAttributeName("value");
        // The captured reference is used by OnAfterRenderAsync to focus this input on first
        // render.
        builder.AddElementReferenceCapture(11, reference => _searchField = reference);
        builder.CloseElement();

        builder.AddMarkupContent(12, "\n                ");
        builder.AddMarkupContent(13, "<span class=\"mx-pos-search-hint\">Enter</span>");

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Static because it reads only the invoice and constants, not component state.
    /// </summary>
    private static void RenderInvoiceSummary(RenderTreeBuilder builder, ReturnableInvoice invoice)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-card");
        builder.AddAttribute(2, "style", CardStyle);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "display:flex; justify-content:space-between; flex-wrap:wrap; gap:16px;");

        builder.OpenElement(5, "div");
        builder.AddMarkupContent(6, $"<div style=\"{FieldLabelStyle}\">رقم الفاتورة</div>\n                        ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "font-family: var(--mx-font-mono); font-size: 18px;");
        builder.AddContent(9, invoice.InvoiceNumber);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(10, "\n                    ");

        builder.OpenElement(11, "div");
        builder.AddMarkupContent(12, $"<div style=\"{FieldLabelStyle}\">التاريخ</div>\n                        ");
        builder.OpenElement(13, "div");
        // Converted with ToLocalTime, so the shown time is in the local time zone of the process
        // running the component, formatted invariantly as, for example, 2025-03-04 14:05.
        builder.AddContent(14, invoice.InvoiceDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(15, "\n                    ");

        builder.OpenElement(16, "div");
        builder.AddMarkupContent(17, $"<div style=\"{FieldLabelStyle}\">العميل</div>\n                        ");
        builder.OpenElement(18, "div");
        // A null customer name is replaced by a fixed label for walk-in sales.
        builder.AddContent(19, invoice.CustomerName ?? "زائر");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n                    ");

        builder.OpenElement(21, "div");
        builder.AddMarkupContent(22, $"<div style=\"{FieldLabelStyle}\">الإجمالي الأصلي</div>\n                        ");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "style", "font-family: var(--mx-font-num); font-weight: 700;");
        builder.AddContent(25, invoice.OriginalTotal.Amount.ToString("N2", CultureInfo.InvariantCulture));
        builder.AddContent(26, " ");
        builder.AddContent(27, invoice.OriginalTotal.CurrencyCode);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLines(RenderTreeBuilder builder, ReturnableInvoice invoice)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-pos-lines");
        builder.OpenElement(2, "table");
        builder.AddMarkupContent(3, "<thead><tr><th>الصنف</th>\n                            <th class=\"mx-num\">الأصلي</th>\n                            <th class=\"mx-num\">المرتجع سابقاً</th>\n                            <th class=\"mx-num\">المتاح للإرجاع</th>\n                            <th class=\"mx-num\">المرتجع الآن</th></tr></thead>\n                    ");
        builder.OpenElement(4, "tbody");

        // Sequence numbers repeat on every iteration and rows carry no key, so the renderer
        // matches rows by position.
        foreach (var line in invoice.Lines)
        {
            // Copied into locals so each row's oninput lambda captures its own line id and
            // maximum, not the loop variable.
            var lineId = line.LineId;
            var max = line.MaxReturnable;
            // A line never touched yet shows 0 without adding an entry to the dictionary.
            var current = _returnQty.TryGetValue(lineId, out var entered) ? entered : 0m;

            builder.OpenElement(5, "tr");

            builder.OpenElement(6, "td");
            builder.AddContent(7, line.ProductName);
            builder.AddMarkupContent(8, "\n                                    ");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "mx-product-meta");
            builder.AddContent(11, line.ProductCode);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(12, "\n                                ");

            builder.OpenElement(13, "td");
            builder.AddAttribute(14, "class", "mx-num");
            builder.AddContent(15, line.OriginalQuantity.ToString("0.###", CultureInfo.InvariantCulture));
            builder.CloseElement();

            builder.AddMarkupContent(16, "\n                                ");

            builder.OpenElement(17, "td");
            builder.AddAttribute(18, "class", "mx-num");
            builder.AddAttribute(19, "style", "color: var(--mx-steel-500);");
            builder.AddContent(20, line.AlreadyReturned.ToString("0.###", CultureInfo.InvariantCulture));
            builder.CloseElement();

            builder.AddMarkupContent(21, "\n                                ");

            builder.OpenElement(22, "td");
            builder.AddAttribute(23, "class", "mx-num");
            builder.AddContent(24, max.ToString("0.###", CultureInfo.InvariantCulture));
            builder.CloseElement();

            builder.AddMarkupContent(25, "\n                                ");

            builder.OpenElement(26, "td");
            builder.AddAttribute(27, "class", "mx-num");
            // When nothing is left to return, a dash is rendered instead of an input, so the UI
            // can never create a quantity for that line.
            if (max <= 0m)
            {
                builder.AddMarkupContent(28, "<span style=\"color: var(--mx-steel-400);\">—</span>");
            }
            else
            {
                builder.OpenElement(29, "input");
                builder.AddAttribute(30, "type", "number");
                // min, max and step only guide the browser's number control; SetReturnQty still
                // clamps whatever text arrives.
                builder.AddAttribute(31, "min", "0");
                builder.AddAttribute(32, "max", max);
                builder.AddAttribute(33, "step", "0.001");
                builder.AddAttribute(34, "class", "mx-pos-qty-input");
                builder.AddAttribute(35, "value", current);
                // Uses oninput rather than a binder so every change goes through SetReturnQty with
                // this row's maximum, and the totals update while typing.
                builder.AddAttribute(36, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => SetReturnQty(lineId, e.Value?.ToString(), max)));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderOptions(RenderTreeBuilder builder, ReturnableInvoice invoice)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-card");
        builder.AddAttribute(2, "style", CardStyle);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mx-form-grid");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "mx-form-field");
        builder.AddAttribute(7, "style", FieldStyle);
        builder.AddMarkupContent(8, "<label>السبب</label>\n                        ");
        builder.OpenElement(9, "select");
        builder.AddAttribute(10, "style", SelectStyle);
        // The select shows _reason and the binder parses the chosen option value back into a
        // ReturnReason on change.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(_reason));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder<ReturnReason>(this, value => _reason = value, _reason));
        builder.SetUpdatesAttributeName("value");
        // The last argument only controls the whitespace markup before each option; Damaged is
        // first, so it has none.
        AddOption(builder, 13, ReturnReason.Damaged, "تالف", false);
        AddOption(builder, 14, ReturnReason.WrongProduct, "خطأ في المنتج", true);
        AddOption(builder, 15, ReturnReason.WrongQuantity, "خطأ في الكمية", true);
        AddOption(builder, 16, ReturnReason.CustomerRequest, "طلب العميل", true);
        AddOption(builder, 17, ReturnReason.Other, "أخرى", true);
        builder.CloseElement();
        builder.CloseElement();

        // The free-text field appears only for Other. Its text survives switching to another
        // reason, but ProcessAsync sends it only while Other is selected.
        if (_reason == ReturnReason.Other)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "mx-form-field");
            builder.AddAttribute(20, "style", FieldStyle);
            builder.AddMarkupContent(21, "<label>سبب مخصّص</label>\n                            ");
            builder.OpenElement(22, "input");
            builder.AddAttribute(23, "type", "text");
            builder.AddAttribute(24, "maxlength", "200");
            builder.AddAttribute(25, "class", "mx-auth-input");
            builder.AddAttribute(26, "value", BindConverter.FormatValue(_otherReason));
            builder.AddAttribute(27, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _otherReason = value, _otherReason));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        // An invoice without a CustomerId is treated as a walk-in sale, which has no account to
        // credit.
        var isWalkIn = !invoice.CustomerId.HasValue;

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "mx-form-field");
        builder.AddAttribute(30, "style", FieldStyle);
        builder.AddMarkupContent(31, "<label>طريقة الاسترداد</label>\n                        ");
        builder.OpenElement(32, "select");
        builder.AddAttribute(33, "style", SelectStyle);
        builder.AddAttribute(34, "value", BindConverter.FormatValue(_refundMethod));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder<RefundMethod>(this, value => _refundMethod = value, _refundMethod));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 36, RefundMethod.Cash, "نقدي", false);
        builder.AddMarkupContent(37, "\n                            ");
        builder.OpenElement(38, "option");
        builder.AddAttribute(39, "value", RefundMethod.CreditToCustomer);
        // Disabling the credit option stops a new selection for walk-in invoices; LookupAsync also
        // resets a carried-over credit choice to Cash.
        builder.AddAttribute(40, "disabled", isWalkIn);
        builder.AddContent(41, isWalkIn ? "رصيد العميل (غير متاح للزائر)" : "إضافة لرصيد العميل");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each option sits in its own region, so its internal sequence numbers 0 to 3 stay valid
    /// whether or not the leading whitespace frame is emitted.
    /// </summary>
    private static void AddOption<TValue>(RenderTreeBuilder builder, int sequence, TValue value, string text, bool leadingWhitespace)
        where TValue : struct, Enum
    {
        builder.OpenRegion(sequence);
        if (leadingWhitespace)
        {
            builder.AddMarkupContent(0, "\n                            ");
        }
        builder.OpenElement(1, "option");
        builder.AddAttribute(2, "value", value);
        builder.AddMarkupContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderTotals(RenderTreeBuilder builder, ReturnableInvoice invoice)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-pos-totals");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mx-pos-total-card");
        builder.AddMarkupContent(4, "<div class=\"mx-pos-total-label\">عدد البنود</div>\n                    ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "mx-pos-total-value");
        // Counts only lines with a positive quantity, so an entry typed and then set back to 0 is
        // not counted.
        builder.AddContent(7, _returnQty.Count(kv => kv.Value > 0m));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(8, "\n                ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "mx-pos-total-card mx-pos-total-due");
        builder.AddAttribute(11, "style", "grid-column: span 3;");
        builder.AddMarkupContent(12, "<div class=\"mx-pos-total-label\">إجمالي الاسترداد</div>\n                    ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "mx-pos-total-value");
        // Uses the invoice's original currency code; EstimatedRefund itself carries no currency.
        builder.AddContent(15, EstimatedRefund.ToString("N2", CultureInfo.InvariantCulture));
        builder.AddContent(16, " ");
        builder.AddContent(17, invoice.OriginalTotal.CurrencyCode);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderMessagesAndActions(RenderTreeBuilder builder, ReturnableInvoice invoice)
    {
        if (_processErrors.Count > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mx-error-card");
            // Each error is rendered with the same sequence numbers, which the renderer accepts
            // for repeated loop content.
            foreach (var error in _processErrors)
            {
                builder.OpenElement(2, "div");
                builder.AddContent(3, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_successMessage != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "mx-card");
            builder.AddAttribute(6, "style", "background: var(--mx-success-soft); color: #B8E6C8; border: 1px solid rgba(45,122,74,0.4);");
            builder.AddContent(7, _successMessage);
            builder.CloseElement();
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "mx-form-actions");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "mx-button-secondary");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearForm));
        // Cancel is also disabled during processing so the form cannot be cleared while a request
        // is still using the invoice.
        builder.AddAttribute(14, "disabled", _processing);
        builder.AddMarkupContent(15, "إلغاء");
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n                ");

        // Confirm is blocked while a request is in flight, to prevent double submission. It is
        // also blocked when nothing positive is selected or everything rounds to 0.00, and for
        // invoices that are not Confirmed.
        var cannotConfirm = _processing
                            || EstimatedRefund <= 0m
                            || invoice.Status != InvoiceStatus.Confirmed;

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "mx-button-primary");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ProcessAsync));
        builder.AddAttribute(21, "disabled", cannotConfirm);
        builder.AddContent(22, _processing ? "جاري المعالجة…" : "تأكيد الإرجاع");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Focus is set only after the first render, once the element reference has been captured. Any
    /// exception from FocusAsync is swallowed so a failed focus never breaks the page.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try { await _searchField.FocusAsync(); } catch { }
        }
    }

    /// <summary>
    /// Every lookup first clears the errors, success message and entered quantities, because those
    /// belong to the previously loaded invoice and its line ids.
    /// </summary>
    private async Task LookupAsync()
    {
        _lookupError = null;
        _processErrors.Clear();
        _successMessage = null;
        _returnQty.Clear();

        // A blank query unloads the invoice without calling the service, which returns the page to
        // its empty prompt.
        if (string.IsNullOrWhiteSpace(_invoiceQuery))
        {
            _invoice = null;
            return;
        }
        try
        {
            // A null result means no invoice matched, and it is shown as a lookup error rather
            // than an exception.
            _invoice = await ReturnSvc.GetOriginalAsync(_invoiceQuery);
            if (_invoice is null)
            {
                _lookupError = "لم يتم العثور على فاتورة بهذا الرقم.";
            }
            else if (!_invoice.CustomerId.HasValue && _refundMethod == RefundMethod.CreditToCustomer)
            {
                // A walk-in invoice has no customer account, and its account option is rendered
                // disabled. A CreditToCustomer choice carried over from an earlier invoice would be
                // submitted invisibly, so it falls back to Cash here.
                _refundMethod = RefundMethod.Cash;
            }
        }
        catch (Exception ex)
        {
            // The exception goes only to the log; the page shows a generic message.
            Logger.LogError(ex, "Return lookup failed.");
            _lookupError = "حدث خطأ أثناء البحث.";
        }
    }

    /// <summary>
    /// Parses the raw input with invariant culture and forces the result into the range 0 to max.
    /// With max 2.5, the text 3 stores 2.5, while empty text, -1 or text that does not parse all
    /// store 0. An empty field is therefore stored as 0, which keeps the line out of the count and
    /// the request.
    /// </summary>
    private void SetReturnQty(Guid lineId, string? raw, decimal max)
    {
        if (!decimal.TryParse(raw,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var qty) || qty < 0m)
        {
            qty = 0m;
        }
        if (qty > max) qty = max;
        _returnQty[lineId] = qty;
    }

    /// <summary>
    /// Resets the invoice, query, quantities and messages; the chosen reason, custom reason text
    /// and refund method are kept for the next return.
    /// </summary>
    private void ClearForm()
    {
        _invoice = null;
        _invoiceQuery = string.Empty;
        _returnQty.Clear();
        _processErrors.Clear();
        _lookupError = null;
        _successMessage = null;
    }

    /// <summary>
    /// A null invoice means no lookup has succeeded, so there is nothing to return.
    /// </summary>
    private async Task ProcessAsync()
    {
        if (_invoice is null) return;

        _processErrors.Clear();
        _successMessage = null;
        // The flag is raised before the first await, so the render that follows it shows the
        // processing label and disables both buttons; the finally block lowers it on every exit
        // path, including the early returns.
        _processing = true;
        try
        {
            // Only positive quantities become request lines, each pairing the invoice line id with
            // the clamped quantity.
            var lines = _returnQty
                .Where(kv => kv.Value > 0m)
                .Select(kv => new ReturnLineRequest(kv.Key, kv.Value))
                .ToList();
            // This check repeats the disabled state of the confirm button, so calling the handler
            // with nothing selected still yields a message instead of an empty request.
            if (lines.Count == 0)
            {
                _processErrors.Add("اختر بنداً واحداً على الأقل.");
                return;
            }

            var request = new ProcessReturnRequest(
                OriginalInvoiceId: _invoice.InvoiceId,
                Lines: lines,
                Reason: _reason,
                OtherReason: _reason == ReturnReason.Other ? _otherReason : null,
                RefundMethod: _refundMethod);

            // A failed result leaves the invoice and entered quantities in place so the cashier
            // can correct them and retry.
            var result = await ReturnSvc.ProcessAsync(request);
            if (!result.Success)
            {
                _processErrors.AddRange(result.Errors);
                return;
            }
            // Refresh original to show updated already-returned + remaining.
            await LookupAsync();

            // The success message is built after the refresh because LookupAsync clears
            // _successMessage. LookupAsync catches its own exceptions, so a failed refresh still
            // ends up here with a lookup error shown beside the receipt text.
            var receipt = result.Value!;
            // The message shows the receipt's payment number and the service's refund amount,
            // which can differ from the on-page estimate, plus a note when the original invoice is
            // now fully returned.
            _successMessage = $"تم الإرجاع #{receipt.PaymentNumber}. " +
                              $"مبلغ الاسترداد: {receipt.RefundAmount.Amount:N2} {receipt.RefundAmount.CurrencyCode}." +
                              (receipt.OriginalFullyReturned ? " (الفاتورة الأصلية مرتجَعة بالكامل)" : "");
        }
        catch (Exception ex)
        {
            // Covers exceptions from building the request, the service call and reading the
            // receipt; the return may or may not have been recorded, and the page shows only a
            // generic error.
            Logger.LogError(ex, "Return process failed.");
            _processErrors.Add("حدث خطأ أثناء المعالجة.");
        }
        finally { _processing = false; }
    }

    /// <summary>
    /// Leaves the returns page for the main point-of-sale route without clearing any state first.
    /// </summary>
    private void GoToPos() => Nav.NavigateTo("/pos");
}
