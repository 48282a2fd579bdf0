/*
 * Builds a draft purchase invoice form and hands it to the purchase service. OnInitializedAsync
 * loads settings, suppliers, warehouses and products from the database context, then clears
 * _loading so the form renders. The header fields and the in-memory row list are changed by bound
 * inputs and index-based handlers, and each change re-renders the row totals and Total. HandleSave
 * turns that state into a CreatePurchaseRequest, sends it to the service, and then either
 * navigates to the new draft or shows the returned errors. The whole page is rendered as the child
 * content of RequirePermission with the code "Inventory.Edit".
 */
using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using RalteRel.Business.Products;
using RalteRel.Business.Purchasing;
using RalteRel.Core.Entities;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Purchasing;

/// <summary>
/// Draft purchase invoice creation — supplier + warehouse + invoice date + multiple
/// lines (product + qty + unit cost). On save, calls
/// <see cref="IPurchaseService.CreateDraftAsync"/> and redirects to the new draft.
/// </summary>
[Route("/purchasing/new")]
public class New : ComponentBase
{
    /// <summary>
    /// Used by the supplier select, the warehouse select and every line's product select. Its
    /// option carries Guid.Empty, so a field left unchosen reads as Guid.Empty in state.
    /// </summary>
    private const string SelectPlaceholder = "— اختر —";

    /// <summary>
    /// These inline styles are kept as constants because every line row repeats them on its product
    /// select, quantity input and cost input.
    /// </summary>
    private const string LineProductStyle =
        "background: var(--mx-navy-900); color: var(--mx-paper); border: 1px solid var(--mx-navy-700); border-radius: 4px; padding: 6px; min-width: 220px;";

    private const string LineQtyStyle =
        "width:100px; text-align:end; background: var(--mx-navy-900); color: var(--mx-paper); border: 1px solid var(--mx-navy-700); border-radius: 4px; padding: 6px; font-family: var(--mx-font-num);";

    private const string LineCostStyle =
        "width:120px; text-align:end; background: var(--mx-navy-900); color: var(--mx-paper); border: 1px solid var(--mx-navy-700); border-radius: 4px; padding: 6px; font-family: var(--mx-font-num);";

    [Inject] private ILogger<New> Logger { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private RalteRelDbContext Db { get; set; } = null!;
    [Inject] private IProductService Products { get; set; } = null!;
    [Inject] private IPurchaseService Purchases { get; set; } = null!;

    /// <summary>
    /// While _loading is true, RenderPage draws only the header and a loading notice. While _saving
    /// is true, every input and the add, remove, cancel and submit buttons are disabled; the back
    /// button in the header is not.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    /// <summary>
    /// Holds the service's error messages or one generic message after an exception. HandleSave
    /// clears it at the start of every attempt, so old messages never pile up.
    /// </summary>
    private readonly List<string> _errors = new();

    private List<Supplier> _suppliers = new();
    private List<Warehouse> _warehouses = new();
    private List<ProductOpt> _products = new();

    /// <summary>
    /// Starts as Guid.Empty so the supplier select shows the placeholder. _warehouseId is set
    /// during initialization to the default warehouse, if there is one.
    /// </summary>
    private Guid _supplierId;
    private Guid _warehouseId;
    /// <summary>
    /// This is the server's local date at the moment the component is created. The date input edits
    /// it through the yyyy-MM-dd binder below.
    /// </summary>
    private DateTime _invoiceDate = DateTime.Today;
    private string _supplierInvoice = string.Empty;
    /// <summary>
    /// Replaced in OnInitializedAsync by the settings currency code. The same value labels the
    /// footer total and becomes the currency of every line's Money when saving.
    /// </summary>
    private string _currency = "EGP";

    /// <summary>
    /// Rows are addressed by their position in this list. Every row handler captures an index, so a
    /// handler only stays correct as long as the render tree is rebuilt after each change.
    /// </summary>
    private readonly List<LineFormState> _lines = new();
    /// <summary>
    /// Example: rows of 2 × 12.50 and 0.5 × 40 give 45.00. Rows with no product are left out, as
    /// HandleSave drops them, so the shown total is what is saved.
    /// </summary>
    private decimal Total => _lines.Where(l => l.ProductId != Guid.Empty).Sum(l => l.Quantity * l.UnitCostAmount);

    /// <summary>
    /// Sequence numbers 0 to 6 belong to this method, and the helper methods continue from 7
    /// upward. The page content is passed as a RenderFragment child of RequirePermission, so
    /// RenderPage only runs if RequirePermission renders its ChildContent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "فاتورة شراء جديدة — مدير إكس")));
        builder.CloseComponent();

        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Inventory.Edit");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    /// <summary>
    /// The header with the back button is drawn before the loading check, so navigation stays
    /// available while the lists are still loading.
    /// </summary>
    private void RenderPage(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mx-page-header");
        builder.AddMarkupContent(9, "<h1 class=\"mx-page-title\">فاتورة شراء جديدة</h1>");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "mx-button-secondary");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(14, "رجوع");
        builder.CloseElement();
        builder.CloseElement();

        if (_loading)
        {
            builder.AddMarkupContent(15, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        builder.OpenElement(16, "form");
        // AddEventPreventDefaultAttribute below stops the browser's own form submission. Without
        // it the page would post and reload instead of running HandleSave; pressing Enter in a
        // field still triggers HandleSave.
        builder.AddAttribute(17, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSave));
        builder.AddEventPreventDefaultAttribute(18, "onsubmit", true);
        builder.AddAttribute(19, "style", "display:flex; flex-direction:column; gap: 16px;");

        RenderInfoCard(builder);
        RenderLinesCard(builder);

        // The helpers use sequence numbers 20 to 72 and 73 to 152. The numbers here resume at 153,
        // so each call site keeps its own number.
        if (_errors.Count > 0)
        {
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "mx-error-card");
            foreach (var error in _errors)
            {
                builder.OpenElement(155, "div");
                builder.AddContent(156, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "mx-form-actions");
        builder.OpenElement(159, "button");
        builder.AddAttribute(160, "type", "button");
        builder.AddAttribute(161, "class", "mx-button-secondary");
        builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(163, "disabled", _saving);
        builder.AddContent(164, "إلغاء");
        builder.CloseElement();
        builder.OpenElement(166, "button");
        builder.AddAttribute(167, "type", "submit");
        builder.AddAttribute(168, "class", "mx-button-primary");
        builder.AddAttribute(169, "disabled", _saving);
        builder.AddContent(170, _saving ? "جاري الحفظ…" : "حفظ كمسوّدة");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderInfoCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "mx-card");
        builder.AddMarkupContent(22, "<div class=\"mx-card-title\">المعلومات</div>");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "mx-form-grid");

        // Supplier
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "mx-form-field");
        builder.AddMarkupContent(27, "<label>المورد</label>");
        builder.OpenElement(28, "select");
        builder.AddAttribute(29, "disabled", _saving);
        // BindConverter formats the Guid into the select's value. CreateBinder parses the chosen
        // option back to a Guid on change. SetUpdatesAttributeName marks value as changed by the
        // element itself, so the renderer does not overwrite what the user picked.
        builder.AddAttribute(30, "value", BindConverter.FormatValue(_supplierId, (CultureInfo?)null));
        builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder<Guid>(this, v => _supplierId = v, _supplierId, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(32, "option");
        // The placeholder option's value is Guid.Empty. Selecting it puts _supplierId back to
        // Guid.Empty.
        builder.AddAttribute(33, "value", Guid.Empty);
        builder.AddContent(34, SelectPlaceholder);
        builder.CloseElement();
        foreach (var supplier in _suppliers)
        {
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", supplier.Id);
            builder.AddContent(37, supplier.NameAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Warehouse
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "mx-form-field");
        builder.AddMarkupContent(41, "<label>المخزن</label>");
        builder.OpenElement(42, "select");
        builder.AddAttribute(43, "disabled", _saving);
        builder.AddAttribute(44, "value", BindConverter.FormatValue(_warehouseId, (CultureInfo?)null));
        builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder<Guid>(this, v => _warehouseId = v, _warehouseId, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(46, "option");
        builder.AddAttribute(47, "value", Guid.Empty);
        builder.AddContent(48, SelectPlaceholder);
        builder.CloseElement();
        foreach (var warehouse in _warehouses)
        {
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value", warehouse.Id);
            builder.AddContent(51, warehouse.NameAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Invoice date
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "mx-form-field");
        builder.AddMarkupContent(55, "<label>تاريخ الفاتورة</label>");
        builder.OpenElement(56, "input");
        builder.AddAttribute(57, "type", "date");
        builder.AddAttribute(58, "disabled", _saving);
        // yyyy-MM-dd with the invariant culture matches the value format of an HTML date input. A
        // server culture with a different calendar or separators would otherwise break the round
        // trip.
        builder.AddAttribute(59, "value", BindConverter.FormatValue(_invoiceDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, v => _invoiceDate = v, _invoiceDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Supplier invoice number
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "mx-form-field");
        builder.AddMarkupContent(64, "<label>رقم فاتورة المورد (اختياري)</label>");
        builder.OpenElement(65, "input");
        builder.AddAttribute(66, "type", "text");
        // The 80-character limit is enforced only by the browser. HandleSave trims the text but
        // does not re-check its length.
        builder.AddAttribute(67, "maxlength", "80");
        builder.AddAttribute(68, "dir", "ltr");
        builder.AddAttribute(69, "disabled", _saving);
        builder.AddAttribute(70, "value", BindConverter.FormatValue(_supplierInvoice, (CultureInfo?)null));
        // The binder is on oninput rather than onchange, so _supplierInvoice updates on every
        // keystroke.
        builder.AddAttribute(71, "oninput", EventCallback.Factory.CreateBinder(this, v => _supplierInvoice = v, _supplierInvoice, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLinesCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "mx-card");
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "mx-card-title");
        builder.AddAttribute(77, "style", "display:flex; align-items:center; justify-content:space-between;");
        builder.AddMarkupContent(78, "<span>بنود الفاتورة</span>");
        builder.OpenElement(79, "button");
        builder.AddAttribute(80, "type", "button");
        builder.AddAttribute(81, "class", "mx-button-secondary");
        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddLine));
        builder.AddAttribute(83, "disabled", _saving);
        builder.AddAttribute(84, "style", "padding: 4px 12px; font-size: 12px;");
        builder.AddContent(85, "+ سطر");
        builder.CloseElement();
        builder.CloseElement();

        // With no rows, the table and its footer total are not drawn at all.
        if (_lines.Count == 0)
        {
            builder.AddMarkupContent(86, "<div class=\"mx-empty\">لا توجد بنود. اضغط \"+ سطر\" لإضافة صنف.</div>");
        }
        else
        {
            builder.OpenElement(87, "table");
            builder.AddAttribute(88, "class", "mx-table");
            builder.AddMarkupContent(89,
                "<thead><tr><th>المنتج</th>" +
                "<th class=\"mx-num\">الكمية</th>" +
                "<th class=\"mx-num\">سعر الوحدة</th>" +
                "<th class=\"mx-num\">الإجمالي</th>" +
                "<th></th></tr></thead>");

            builder.OpenElement(90, "tbody");
            for (int i = 0; i < _lines.Count; i++)
            {
                // The loop variable is copied because a C# for-loop variable is shared by all
                // iterations. If the lambdas captured i instead, every row's handlers would see
                // its final value, _lines.Count, and index out of range.
                int idx = i;
                var line = _lines[idx];

                builder.OpenElement(91, "tr");

                builder.OpenElement(92, "td");
                builder.OpenElement(93, "select");
                // The product select is not two-way bound. The raw option string goes to
                // SetLineProduct, which parses it and may also fill in the unit cost.
                builder.AddAttribute(94, "value", line.ProductId);
                builder.AddAttribute(95, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetLineProduct(idx, e.Value?.ToString())));
                builder.AddAttribute(96, "disabled", _saving);
                builder.AddAttribute(97, "style", LineProductStyle);
                builder.OpenElement(98, "option");
                builder.AddAttribute(99, "value", Guid.Empty);
                builder.AddContent(100, SelectPlaceholder);
                builder.CloseElement();
                foreach (var product in _products)
                {
                    builder.OpenElement(101, "option");
                    builder.AddAttribute(102, "value", product.Id);
                    builder.AddContent(103, product.Name);
                    builder.AddContent(104, " (");
                    builder.AddContent(105, product.Code);
                    builder.AddContent(106, ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(108, "td");
                builder.AddAttribute(109, "class", "mx-num");
                builder.OpenElement(110, "input");
                builder.AddAttribute(111, "type", "number");
                // min and step only guide the browser's number spinner. SetLineQty parses whatever
                // text arrives.
                builder.AddAttribute(112, "min", "0");
                builder.AddAttribute(113, "step", "0.001");
                builder.AddAttribute(114, "value", line.Quantity);
                builder.AddAttribute(115, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetLineQty(idx, e.Value?.ToString())));
                builder.AddAttribute(116, "disabled", _saving);
                builder.AddAttribute(117, "style", LineQtyStyle);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(119, "td");
                builder.AddAttribute(120, "class", "mx-num");
                builder.OpenElement(121, "input");
                builder.AddAttribute(122, "type", "number");
                builder.AddAttribute(123, "min", "0");
                builder.AddAttribute(124, "step", "0.01");
                builder.AddAttribute(125, "value", line.UnitCostAmount);
                builder.AddAttribute(126, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetLineCost(idx, e.Value?.ToString())));
                builder.AddAttribute(127, "disabled", _saving);
                builder.AddAttribute(128, "style", LineCostStyle);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(130, "td");
                builder.AddAttribute(131, "class", "mx-num");
                builder.AddAttribute(132, "style", "font-family: var(--mx-font-num);");
                // Each row total is computed for every row, even one with no product, but such a
                // row is left out of Total. N2 with the invariant culture uses comma grouping, so
                // 1234.5 is shown as 1,234.50.
                builder.AddContent(133, (line.Quantity * line.UnitCostAmount).ToString("N2", CultureInfo.InvariantCulture));
                builder.CloseElement();

                builder.OpenElement(135, "td");
                builder.OpenElement(136, "button");
                builder.AddAttribute(137, "type", "button");
                builder.AddAttribute(138, "class", "mx-icon-button danger");
                // The row is removed at its captured index. The re-render that follows rebuilds
                // the later rows with new indices, so their handlers point at the right entries
                // again.
                builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _lines.RemoveAt(idx)));
                builder.AddAttribute(140, "disabled", _saving);
                builder.AddContent(141, "✕");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(143, "tfoot");
            builder.OpenElement(144, "tr");
            builder.AddMarkupContent(145, "<td colspan=\"3\" style=\"text-align:end; font-family: var(--mx-font-display); font-weight: 600;\">الإجمالي:</td>");
            builder.OpenElement(146, "td");
            builder.AddAttribute(147, "class", "mx-num");
            builder.AddAttribute(148, "style", "font-family: var(--mx-font-num); font-weight: 700; color: var(--mx-gold-500);");
            // Total is shown with the same N2 invariant format as the row cells, followed by the
            // currency code loaded from settings.
            builder.AddContent(149, Total.ToString("N2", CultureInfo.InvariantCulture));
            builder.AddContent(150, " ");
            builder.AddContent(151, _currency);
            builder.CloseElement();
            builder.AddMarkupContent(152, "<td></td>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The queries are awaited one after another because a single EF Core DbContext does not allow
    /// concurrent operations. Only active suppliers and active products are listed; all warehouses
    /// are listed, with IsDefault ones first and then by name.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Only the first settings row is read. If there is none, the currency stays "EGP".
        var settings = await Db.Settings.AsNoTracking().FirstOrDefaultAsync();
        _currency = settings?.CurrencyCode ?? "EGP";

        _suppliers = await Db.Suppliers.AsNoTracking()
            .Where(s => s.IsActive)
            .OrderBy(s => s.NameAr)
            .ToListAsync();

        _warehouses = await Db.Warehouses.AsNoTracking()
            .OrderByDescending(w => w.IsDefault)
            .ThenBy(w => w.NameAr)
            .ToListAsync();

        // Products are projected straight into ProductOpt, so the product list keeps only the id,
        // Arabic name, code and cost price.
        _products = await Db.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.NameAr)
            .Select(p => new ProductOpt(p.Id, p.NameAr, p.Code, p.CostPrice))
            .ToListAsync();

        // Preselects a warehouse marked IsDefault. If no warehouse is marked, Guid.Empty leaves
        // the placeholder selected.
        _warehouseId = _warehouses.FirstOrDefault(w => w.IsDefault)?.Id ?? Guid.Empty;

        _loading = false;
    }

    /// <summary>
    /// The new row starts with Guid.Empty, zero quantity and zero cost. It renders with the
    /// placeholder selected and a row total of 0.00.
    /// </summary>
    private void AddLine() => _lines.Add(new LineFormState());

    private void SetLineProduct(int idx, string? raw)
    {
        // A placeholder choice or text that does not parse both give Guid.Empty, and such a row is
        // later dropped from the saved request.
        Guid pid = Guid.TryParse(raw, out var p) ? p : Guid.Empty;
        _lines[idx].ProductId = pid;
        if (pid != Guid.Empty)
        {
            // Pre-fill unit cost from product cost when blank.
            var prod = _products.FirstOrDefault(pr => pr.Id == pid);
            // Example: a row at cost 0 that picks a product whose cost price is 15 gets 15. A row
            // where 20 was already typed keeps 20 when the product changes. The cost's own
            // currency is ignored; only its Amount is copied.
            if (prod is not null && _lines[idx].UnitCostAmount == 0m)
                _lines[idx].UnitCostAmount = prod.SuggestedCost.Amount;
        }
    }

    /// <summary>
    /// Parsed with the invariant culture, so the decimal point is always '.'. An empty box or any
    /// text that does not parse sets the quantity to 0 instead of keeping the previous value.
    /// </summary>
    private void SetLineQty(int idx, string? raw)
        => _lines[idx].Quantity = decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// Same parsing rule as the quantity: "12.50" gives 12.50, and an emptied box gives 0.
    /// </summary>
    private void SetLineCost(int idx, string? raw)
        => _lines[idx].UnitCostAmount = decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// _saving is set before the first await. Blazor re-renders an async handler at that await, so
    /// the inputs are disabled while the service call runs. This method does no checks of its own
    /// on supplier, warehouse, quantities or the number of lines; it forwards whatever the form
    /// holds.
    /// </summary>
    private async Task HandleSave()
    {
        _errors.Clear();
        _saving = true;
        try
        {
            // A blank or whitespace-only supplier invoice number is sent as null; any other value
            // is trimmed. Rows without a product are filtered out, matching Total. Every line's
            // Money uses the page currency.
            var request = new CreatePurchaseRequest(
                SupplierId: _supplierId,
                WarehouseId: _warehouseId,
                InvoiceDate: _invoiceDate,
                SupplierInvoiceNumber: string.IsNullOrWhiteSpace(_supplierInvoice) ? null : _supplierInvoice.Trim(),
                Lines: _lines
                    .Where(l => l.ProductId != Guid.Empty)
                    .Select(l => new PurchaseLineRequest(l.ProductId, l.Quantity, new Money(l.UnitCostAmount, _currency)))
                    .ToList());

            var result = await Purchases.CreateDraftAsync(request);
            // On a failed result, the service's errors are shown and the method returns. The
            // finally block still clears _saving, so the form can be edited and submitted again.
            if (!result.Success)
            {
                _errors.AddRange(result.Errors);
                return;
            }
            // result.Value is placed in the path of the draft page. The errors list and _saving
            // are still reset, but the navigation leaves this page.
            Nav.NavigateTo($"/purchasing/{result.Value}");
        }
        catch (Exception ex)
        {
            // The full exception is only logged; the user sees one generic message. _saving is
            // cleared in finally, so the form is usable again after the failure.
            Logger.LogError(ex, "Save purchase failed.");
            _errors.Add("حدث خطأ أثناء الحفظ.");
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Used by both the header back button and the cancel button. Nothing entered is saved or kept.
    /// </summary>
    private void Cancel() => Nav.NavigateTo("/purchasing");

    /// <summary>
    /// A mutable class rather than a record, so the row handlers can change one field of the row at
    /// a given index in place.
    /// </summary>
    private sealed class LineFormState
    {
        public Guid ProductId { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCostAmount { get; set; }
    }

    /// <summary>
    /// Name holds the product's NameAr, and SuggestedCost holds its CostPrice. The row label
    /// combines Name and Code, and SetLineProduct reads only SuggestedCost.Amount.
    /// </summary>
    private sealed record ProductOpt(Guid Id, string Name, string Code, Money SuggestedCost);
}
