/*
 * Shows a searchable list of purchase invoices, rendered by hand through RenderTreeBuilder and
 * wrapped in a RequirePermission component given the code "Inventory.Edit". The list is loaded
 * from IPurchaseService when the component starts and again on every keystroke in the search box,
 * always asking for page 1 with up to 100 items filtered by the current search text. A version
 * counter lets only the most recent search write its rows. Clicking a row opens that invoice's
 * page, and the button opens the new-invoice page.
 */
using System.Globalization;
using RalteRel.Business.Purchasing;
using RalteRel.Shared.Enums;
using RalteRel.UI.Components.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RalteRel.UI.Components.Pages.Purchasing;

[Route("/purchasing")]
public class Index : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IPurchaseService Purchases { get; set; } = default!;

    /// <summary>
    /// Sent as the Text filter of every query; it is empty for the first load, so that load carries
    /// no text filter.
    /// </summary>
    private string _search = string.Empty;
    /// <summary>
    /// Starts true so the first render, which happens before the initial load finishes, shows the
    /// loading message rather than the empty-list message.
    /// </summary>
    private bool _loading = true;
    private List<PurchaseListItem> _rows = new();

    /// <summary>
    /// Sequence numbers are fixed literals per call site so the renderer can diff successive
    /// renders; reusing or reordering them across branches would confuse that diff.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "المشتريات — مدير إكس")));
        builder.CloseComponent();

        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Inventory.Edit");
        // The page body is handed to RequirePermission as its child content rather than rendered
        // directly here.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mx-page-header");
        builder.AddMarkupContent(9, "<h1 class=\"mx-page-title\">فواتير الشراء</h1>");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mx-page-tools");

        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "search");
        builder.AddAttribute(14, "class", "mx-search");
        builder.AddAttribute(15, "placeholder", "بحث برقم الفاتورة أو المورد");
        builder.AddAttribute(16, "value", BindConverter.FormatValue(_search));
        // Each input event stores the new text and starts a full reload, so typing several
        // characters fires several overlapping searches.
        builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, async value =>
        {
            _search = value;
            await LoadAsync();
        }, _search));
        // Marks value as updated by the element itself, so re-renders do not overwrite what the
        // user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "mx-button-primary");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToNew));
        builder.AddContent(23, "+ فاتورة شراء");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Checked before the empty case so a reload in progress is not reported as having no
        // invoices.
        if (_loading)
        {
            builder.AddMarkupContent(24, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        if (_rows.Count == 0)
        {
            builder.AddMarkupContent(25, "<div class=\"mx-card mx-empty\">لا توجد فواتير شراء بعد.</div>");
            return;
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "mx-card");
        builder.AddAttribute(28, "style", "padding:0; overflow:auto;");

        builder.OpenElement(29, "table");
        builder.AddAttribute(30, "class", "mx-table");
        builder.AddMarkupContent(31,
            "<thead><tr>" +
            "<th>رقم الفاتورة</th>" +
            "<th>التاريخ</th>" +
            "<th>المورد</th>" +
            "<th class=\"mx-num\">عدد الأصناف</th>" +
            "<th class=\"mx-num\">الإجمالي</th>" +
            "<th>الحالة</th>" +
            "</tr></thead>");

        builder.OpenElement(32, "tbody");
        // Every row reuses the same sequence numbers, which is expected inside a loop.
        foreach (var p in _rows)
        {
            RenderRow(builder, p);
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, PurchaseListItem p)
    {
        builder.OpenElement(33, "tr");
        builder.AddAttribute(34, "class", "mx-table-row-clickable");
        // The lambda captures this row's p, so each row navigates to its own invoice id.
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetail(p.Id)));

        builder.OpenElement(36, "td");
        builder.AddAttribute(37, "style", "font-family: var(--mx-font-mono); font-size: 13px;");
        builder.AddContent(38, p.InvoiceNumber);
        builder.CloseElement();

        builder.OpenElement(40, "td");
        // Converted to local time before formatting, so an invoice near midnight can show a
        // different day than its stored value.
        builder.AddContent(41, p.InvoiceDate.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.CloseElement();

        builder.OpenElement(43, "td");
        builder.AddContent(44, p.SupplierName);
        builder.CloseElement();

        builder.OpenElement(46, "td");
        builder.AddAttribute(47, "class", "mx-num");
        builder.AddContent(48, p.LineCount);
        builder.CloseElement();

        builder.OpenElement(50, "td");
        builder.AddAttribute(51, "class", "mx-num");
        // Invariant N2 gives grouping and two decimals, e.g. 1234.5 becomes "1,234.50", followed
        // by a space and the currency code.
        builder.AddContent(52, p.Total.Amount.ToString("N2", CultureInfo.InvariantCulture));
        builder.AddContent(53, " ");
        builder.AddContent(54, p.Total.CurrencyCode);
        builder.CloseElement();

        builder.OpenElement(56, "td");
        // A status outside these three cases leaves the cell empty.
        switch (p.Status)
        {
            case InvoiceStatus.Draft:
                builder.AddMarkupContent(57, "<span class=\"mx-badge mx-badge-info\">مسودة</span>");
                break;
            case InvoiceStatus.Confirmed:
                builder.AddMarkupContent(58, "<span class=\"mx-badge mx-badge-success\">مؤكَّدة</span>");
                break;
            case InvoiceStatus.Returned:
                builder.AddMarkupContent(59, "<span class=\"mx-badge mx-badge-warning\">مرتجَع</span>");
                break;
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override Task OnInitializedAsync() => LoadAsync();

    private int _loadVersion;
    private async Task LoadAsync()
    {
        // Each call takes a new number; if search A starts as version 1 and search B as version 2,
        // A's result arriving later fails the check below and is dropped.
        var version = ++_loadVersion;
        _loading = true;
        var result = await Purchases.SearchAsync(new PurchaseSearchQuery(Page: 1, PageSize: 100, Text: _search));
        if (version != _loadVersion) return;   // a newer load is under way
        // Only the latest load replaces the rows and clears the loading flag; the framework
        // re-renders after the awaited event handler or initialization completes.
        _rows = result.Items.ToList();
        _loading = false;
    }

    private void GoToNew() => Nav.NavigateTo("/purchasing/new");

    /// <summary>
    /// The Guid's default string form becomes the last path segment.
    /// </summary>
    private void OpenDetail(Guid id) => Nav.NavigateTo($"/purchasing/{id}");
}
