/*
 * Shows one purchase invoice, picked by the Guid in the route, and lets a user confirm it while it
 * is still a draft. OnInitializedAsync starts LoadAsync. Until that load ends, a loading
 * placeholder shows. A null result shows a not-found card. The render tree is built by hand.
 * BuildRenderTree sets the page title and nests RenderContent inside a RequirePermission
 * component. RenderContent draws the header, the summary card, the lines table and a status
 * message. ConfirmAsync shares _busy, _message and _messageOk with rendering, and after a
 * successful confirm it reloads the invoice so the badge and buttons match the new status.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Purchasing;
using RalteRel.Shared.Enums;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Purchasing;

/// <summary>
/// The guid constraint means only Guid-shaped segments match this route, so Id always arrives
/// already parsed.
/// </summary>
[Route("/purchasing/{Id:guid}")]
public class Detail : ComponentBase
{
    [Parameter] public Guid Id { get; set; }

    [Inject] private ILogger<Detail> Logger { get; set; }
    [Inject] private NavigationManager Nav { get; set; }
    [Inject] private IPurchaseService Purchases { get; set; }

    /// <summary>
    /// Set for the length of ConfirmAsync; it disables the confirm button and swaps its label to
    /// the in-progress text.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null before the first load finishes and whenever the service returns no invoice;
    /// RenderContent tells these apart through _loading.
    /// </summary>
    private PurchaseDetail _inv;
    private string _message;
    /// <summary>
    /// Selects MessageStyle; the message div always carries mx-error-card, so a success relies on
    /// the inline style to recolour it green.
    /// </summary>
    private bool _messageOk;
    /// <summary>
    /// Starts true so that a render happening before OnInitializedAsync finishes shows the loading
    /// text rather than the not-found card.
    /// </summary>
    private bool _loading = true;

    private string MessageStyle => _messageOk
        ? "margin-top: 16px; background: rgba(45,122,74,0.15); border-color: rgba(45,122,74,0.4); color: #B8E6C8;"
        : "margin-top: 16px;";

    private const string LabelStyle = "color: var(--mx-steel-400); font-size: 12px;";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            // Falls back to a generic title while loading or when the invoice is missing.
            title.AddContent(2, _inv?.InvoiceNumber ?? "فاتورة");
            title.AddMarkupContent(3, " — مدير إكس");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenComponent<RequirePermission>(5);
        builder.AddComponentParameter(6, "Code", "Inventory.View");
        // All page content, including the not-found and loading states, is nested inside
        // RequirePermission with code Inventory.View.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        if (_loading)
        {
            b.AddMarkupContent(8, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }
        if (_inv == null)
        {
            b.AddMarkupContent(9, "<div class=\"mx-error-card\">الفاتورة غير موجودة.</div>");
            return;
        }

        // The local alias is used by all the markup below.
        var inv = _inv;

        // Header with title, meta line and actions
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "mx-page-header");
        b.OpenElement(12, "div");
        b.OpenElement(13, "h1");
        b.AddAttribute(14, "class", "mx-page-title");
        b.AddContent(15, inv.InvoiceNumber);
        b.CloseElement();
        b.AddMarkupContent(16, "\n                ");
        b.OpenElement(17, "p");
        b.AddAttribute(18, "style", "color: var(--mx-steel-300); margin: 6px 0 0 0; font-size: 13px;");
        // The date is converted to the local time zone of the running process and then formatted
        // with the invariant culture, so the output always follows the yyyy-MM-dd pattern with
        // Western digits.
        b.AddContent(19, inv.InvoiceDate.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddMarkupContent(20, "\n                    · ");
        b.AddContent(21, inv.SupplierName);
        b.AddMarkupContent(22, "\n                    · ");
        b.AddContent(23, inv.WarehouseName);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(24, "\n            ");

        b.OpenElement(25, "div");
        b.AddAttribute(26, "style", "display:flex; gap: 8px;");
        // The confirm action exists only for Draft invoices and sits behind a second gate,
        // Inventory.Edit; the back button below is rendered for every status.
        if (inv.Status == InvoiceStatus.Draft)
        {
            b.OpenComponent<RequirePermission>(27);
            b.AddComponentParameter(28, "Code", "Inventory.Edit");
            b.AddAttribute(29, "ChildContent", (RenderFragment)(edit =>
            {
                edit.OpenElement(30, "button");
                edit.AddAttribute(31, "type", "button");
                edit.AddAttribute(32, "class", "mx-button-primary");
                // The EventCallback is created with this component as receiver, so Blazor
                // re-renders the component after ConfirmAsync runs, which shows the busy state and
                // then the result.
                edit.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
                edit.AddAttribute(34, "disabled", _busy);
                edit.AddContent(35, _busy ? "جاري التأكيد…" : "تأكيد الفاتورة");
                edit.CloseElement();
            }));
            b.CloseComponent();
        }
        b.OpenElement(36, "button");
        b.AddAttribute(37, "type", "button");
        b.AddAttribute(38, "class", "mx-button-secondary");
        b.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        b.AddMarkupContent(40, "رجوع");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Summary card
        b.OpenElement(41, "div");
        b.AddAttribute(42, "class", "mx-card");
        b.AddAttribute(43, "style", "margin-bottom: 16px;");
        b.OpenElement(44, "div");
        b.AddAttribute(45, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(180px, 1fr)); gap: 16px;");

        b.OpenElement(46, "div");
        b.AddMarkupContent(47, "<div style=\"" + LabelStyle + "\">الحالة</div>\n                    ");
        b.OpenElement(48, "div");
        // Statuses other than these three leave the badge cell empty.
        switch (inv.Status)
        {
            case InvoiceStatus.Draft:
                b.AddMarkupContent(49, "<span class=\"mx-badge mx-badge-info\">مسودة</span>");
                break;
            case InvoiceStatus.Confirmed:
                b.AddMarkupContent(50, "<span class=\"mx-badge mx-badge-success\">مؤكَّدة</span>");
                break;
            case InvoiceStatus.Returned:
                b.AddMarkupContent(51, "<span class=\"mx-badge mx-badge-warning\">مرتجَع</span>");
                break;
        }
        b.CloseElement();
        b.CloseElement();

        // The supplier number cell is skipped when the value is null or empty, and the auto-fit
        // grid closes the gap.
        if (!string.IsNullOrEmpty(inv.SupplierInvoiceNumber))
        {
            b.OpenElement(52, "div");
            b.AddMarkupContent(53, "<div style=\"" + LabelStyle + "\">رقم فاتورة المورد</div>\n                        ");
            b.OpenElement(54, "div");
            b.AddAttribute(55, "style", "font-family: var(--mx-font-mono);");
            b.AddContent(56, inv.SupplierInvoiceNumber);
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(57, "div");
        b.AddMarkupContent(58, "<div style=\"" + LabelStyle + "\">الإجمالي</div>\n                    ");
        b.OpenElement(59, "div");
        b.AddAttribute(60, "style", "font-family: var(--mx-font-num); font-size: 20px; font-weight: 700; color: var(--mx-gold-500);");
        // N2 with the invariant culture gives grouping and two decimals, e.g. 1234.5 becomes
        // "1,234.50", with the currency code appended after a space.
        b.AddContent(61, inv.Total.Amount.ToString("N2", CultureInfo.InvariantCulture));
        b.AddContent(62, " ");
        b.AddContent(63, inv.Total.CurrencyCode);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Lines table
        b.OpenElement(64, "div");
        b.AddAttribute(65, "class", "mx-card");
        b.AddAttribute(66, "style", "padding:0; overflow:auto;");
        b.OpenElement(67, "table");
        b.AddAttribute(68, "class", "mx-table");
        b.AddMarkupContent(69, "<thead><tr><th>المنتج</th>\n                        <th>الكود</th>\n                        <th class=\"mx-num\">الكمية</th>\n                        <th class=\"mx-num\">سعر الوحدة</th>\n                        <th class=\"mx-num\">الإجمالي</th></tr></thead>\n                ");
        b.OpenElement(70, "tbody");
        // Each invoice line becomes one row; an empty Lines collection leaves a table with only
        // its header.
        foreach (var line in inv.Lines)
        {
            b.OpenElement(71, "tr");
            b.OpenElement(72, "td");
            b.AddContent(73, line.ProductName);
            b.CloseElement();
            b.AddMarkupContent(74, "\n                            ");
            b.OpenElement(75, "td");
            b.AddAttribute(76, "style", "font-family: var(--mx-font-mono);");
            b.AddContent(77, line.ProductCode);
            b.CloseElement();
            b.AddMarkupContent(78, "\n                            ");
            b.OpenElement(79, "td");
            b.AddAttribute(80, "class", "mx-num");
            // "0.###" keeps at most three decimals and drops trailing zeros: 2.50 shows as "2.5",
            // 3 as "3", and 1.23456 rounds to "1.235".
            b.AddContent(81, line.Quantity.ToString("0.###", CultureInfo.InvariantCulture));
            b.CloseElement();
            b.AddMarkupContent(82, "\n                            ");
            b.OpenElement(83, "td");
            b.AddAttribute(84, "class", "mx-num");
            b.AddContent(85, line.UnitCost.Amount.ToString("N2", CultureInfo.InvariantCulture));
            b.CloseElement();
            b.AddMarkupContent(86, "\n                            ");
            b.OpenElement(87, "td");
            b.AddAttribute(88, "class", "mx-num");
            b.AddContent(89, line.LineTotal.Amount.ToString("N2", CultureInfo.InvariantCulture));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Set only by ConfirmAsync, so this card appears only after a confirm attempt.
        if (_message != null)
        {
            b.OpenElement(90, "div");
            b.AddAttribute(91, "class", "mx-error-card");
            b.AddAttribute(92, "style", MessageStyle);
            b.AddContent(93, _message);
            b.CloseElement();
        }
    }

    private void GoBack() => Nav.NavigateTo("/purchasing", forceLoad: false);

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        // Loads the invoice for the current Id; LoadAsync is also reused after a confirm to pick
        // up the new status.
        _inv = await Purchases.GetByIdAsync(Id);
        _loading = false;
    }

    private async Task ConfirmAsync()
    {
        // Clearing the old message stops a previous outcome from showing while the new attempt
        // runs.
        _busy = true;
        _message = null;
        // The finally clause resets _busy on success, failure and exception alike, so the button
        // is always enabled again.
        try
        {
            var result = await Purchases.ConfirmAsync(Id);
            if (result.Success)
            {
                _messageOk = true;
                _message = "تم تأكيد الفاتورة وتحديث المخزون.";
                // Reloading changes Status away from Draft, which removes the confirm button and
                // updates the badge; _busy stays true until this reload ends.
                await LoadAsync();
            }
            else
            {
                _messageOk = false;
                // Service errors are shown on one line, e.g. ["A", "B"] becomes "A · B".
                _message = string.Join(" · ", result.Errors);
            }
        }
        catch (Exception ex)
        {
            // The exception detail goes to the log only; the user sees a generic failure text with
            // the error styling.
            Logger.LogError(ex, "Confirm purchase failed.");
            _messageOk = false;
            _message = "حدث خطأ أثناء التأكيد.";
        }
        finally { _busy = false; }
    }
}
