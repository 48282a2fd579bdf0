/*
 * Renders the supplier directory behind the "Suppliers.View" permission, with a search box, three
 * quick filters and a table of results. Typing in the search box or clicking a filter changes
 * `_search` or `_activeFilter` and then calls `LoadAsync`. `LoadAsync` asks
 * `ISupplierService.SearchAsync` for the first page of at most 200 matches. A version counter
 * keeps only the answer of the newest call, so out-of-order replies cannot overwrite newer
 * results. The "new supplier" button appears only under "Suppliers.Edit". Clicking a row opens
 * that supplier's detail page.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RalteRel.Business.Parties;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Suppliers;

/// <summary>
/// Supplier directory. Shows the LastInvoiceAt + TotalPurchases columns
/// returned by the supplier list query.
/// </summary>
[Route("/suppliers")]
public class Index : ComponentBase
{
    /// <summary>
    /// Filter keys kept in `_activeFilter`; `LoadAsync` turns them into the query's `CreditorsOnly`
    /// and `InactiveOnly` flags, and `FilterAll` sets neither.
    /// </summary>
    private const string FilterAll       = "all";
    private const string FilterCreditors = "creditors";
    private const string FilterInactive  = "inactive";

    [Inject] private NavigationManager     Nav       { get; set; } = default!;
    [Inject] private ISupplierService      Suppliers { get; set; } = default!;

    private string _search       = string.Empty;
    private string _activeFilter = FilterAll;
    private bool   _loading      = true;
    /// <summary>
    /// Replaced as a whole by each load that is still current; it stays empty until the first load
    /// finishes.
    /// </summary>
    private List<SupplierListItem> _rows = new();

    /// <summary>
    /// The sequence numbers passed to the builder are fixed per source position, because the
    /// renderer diffs by them; reusing or shifting them between renders would confuse element
    /// matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "الموردين — مدير إكس")));
        builder.CloseComponent();

        builder.OpenComponent<RequirePermission>(3);
        builder.AddComponentParameter(4, "Code", "Suppliers.View");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder builder)
    {
        // Header with search box and "new supplier" button.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mx-page-header");
        builder.AddMarkupContent(8, "<h1 class=\"mx-page-title\">الموردين</h1>");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "mx-page-tools");

        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "search");
        builder.AddAttribute(13, "class", "mx-search");
        builder.AddAttribute(14, "placeholder", "بحث بالاسم أو الكود");
        // Two-way binding by hand: the value attribute shows `_search`, the `oninput` binder
        // writes back and reloads, and `SetUpdatesAttributeName` tells the renderer this event
        // updates "value".
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_search));
        builder.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            _search = value;
            await LoadAsync();
        }, _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenComponent<RequirePermission>(17);
        builder.AddComponentParameter(18, "Code", "Suppliers.Edit");
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(edit =>
        {
            edit.OpenElement(20, "button");
            edit.AddAttribute(21, "type", "button");
            edit.AddAttribute(22, "class", "mx-button-primary");
            edit.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoNew));
            edit.AddMarkupContent(24, "+ مورد جديد");
            edit.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // Quick filters.
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "style", "display:flex; gap: 8px; margin-bottom: 16px;");
        RenderFilterButton(builder, 27, FilterAll,       "الكل");
        RenderFilterButton(builder, 28, FilterCreditors, "المستحقون");
        RenderFilterButton(builder, 29, FilterInactive,  "غير نشطين");
        builder.CloseElement();

        // Header and filters stay visible while loading; only the results area is replaced by the
        // loading text.
        if (_loading)
        {
            builder.AddMarkupContent(30, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        if (_rows.Count == 0)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "mx-card mx-empty");
            // The message depends only on `_search`, not on the active filter, and `AddContent`
            // writes the search text as text rather than markup.
            builder.AddContent(33, string.IsNullOrEmpty(_search)
                ? "لا يوجد موردون بعد."
                : "لا نتائج لـ \"" + _search + "\".");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "mx-card");
        builder.AddAttribute(36, "style", "padding:0; overflow:auto;");
        builder.OpenElement(37, "table");
        builder.AddAttribute(38, "class", "mx-table");
        builder.AddMarkupContent(39,
            "<thead><tr><th>الاسم</th>" +
            "<th>الكود</th>" +
            "<th>الهاتف</th>" +
            "<th class=\"mx-num\">الرصيد المستحق</th>" +
            "<th>آخر فاتورة شراء</th>" +
            "<th class=\"mx-num\">إجمالي المشتريات منه</th>" +
            "<th>الحالة</th></tr></thead>");
        builder.OpenElement(40, "tbody");
        foreach (var s in _rows)
        {
            RenderRow(builder, s);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each button gets its own region number (27, 28, 29), so the inner sequences 0–4 can repeat
    /// without clashing.
    /// </summary>
    private void RenderFilterButton(RenderTreeBuilder builder, int region, string key, string label)
    {
        builder.OpenRegion(region);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "mx-quick-filter " + (_activeFilter == key ? "active" : ""));
        // The lambda captures `key`, so each button sets its own filter.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(key)));
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderRow(RenderTreeBuilder builder, SupplierListItem s)
    {
        // Every row uses region 41 from inside the loop, which is fine because the renderer treats
        // repeated regions at one position as a list.
        builder.OpenRegion(41);
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", "mx-table-row-clickable");
        // Captures this row's `s`, so the click navigates to that supplier's Id.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoDetail(s.Id)));

        builder.OpenElement(3, "td");
        builder.AddContent(4, s.NameAr);
        builder.CloseElement();

        builder.OpenElement(5, "td");
        builder.AddAttribute(6, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
        builder.AddContent(7, s.Code);
        builder.CloseElement();

        builder.OpenElement(8, "td");
        builder.AddAttribute(9, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
        builder.AddContent(10, s.Phone ?? "—");
        builder.CloseElement();

        // A positive balance gets the warning colour plus a "payment due" note, a negative one
        // gets the success colour, and zero gets neutral grey. For example, 1500.5 shows as
        // "1,500.50".
        var balance = s.CurrentBalance.Amount;
        builder.OpenElement(11, "td");
        builder.AddAttribute(12, "class", "mx-num");
        builder.AddAttribute(13, "style", "font-family: var(--mx-font-num); color: " + BalanceColor(balance) + ";");
        builder.AddContent(14, balance.ToString("N2", CultureInfo.InvariantCulture));
        if (balance > 0)
        {
            builder.AddMarkupContent(15, "<span style=\"font-size: 11px;\"> · مستحق دفعه</span>");
        }
        builder.CloseElement();

        builder.OpenElement(16, "td");
        // A null `LastInvoiceAt` shows as "—". Otherwise it is converted to the time zone of the
        // process running the component and printed as yyyy-MM-dd.
        builder.AddContent(17, s.LastInvoiceAt?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—");
        builder.CloseElement();

        builder.OpenElement(18, "td");
        builder.AddAttribute(19, "class", "mx-num");
        builder.AddContent(20, s.TotalPurchases.Amount.ToString("N2", CultureInfo.InvariantCulture));
        builder.CloseElement();

        builder.OpenElement(21, "td");
        if (s.IsActive)
        {
            builder.AddMarkupContent(22, "<span class=\"mx-badge mx-badge-success\">نشط</span>");
        }
        else
        {
            builder.AddMarkupContent(23, "<span class=\"mx-badge mx-badge-danger\">موقوف</span>");
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The first load runs on initialisation, with `_loading` starting as true so the loading text
    /// shows until it ends.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task SetFilter(string key)
    {
        _activeFilter = key;
        await LoadAsync();
    }

    private int _loadVersion;
    private async Task LoadAsync()
    {
        // Example: typing "a" then "ab" starts calls with versions 1 and 2. If call 1 returns
        // last, it sees `_loadVersion` is 2 and drops its result. `_loading` stays true until call
        // 2 finishes.
        var version = ++_loadVersion;
        _loading = true;
        // Each keystroke and filter click starts a new search without cancelling the previous one;
        // only the latest call's answer is kept, whichever finishes last.
        var page = await Suppliers.SearchAsync(new SupplierSearchQuery(
            Text:       string.IsNullOrWhiteSpace(_search) ? null : _search,
            CreditorsOnly: _activeFilter == FilterCreditors,
            InactiveOnly:  _activeFilter == FilterInactive,
            Page: 1, PageSize: 200));
        if (version != _loadVersion) return;   // a newer load is under way
        // Copies the page's items into a new list for rendering.
        _rows = page.Items.ToList();
        _loading = false;
    }

    /// <summary>
    /// Returns a CSS variable name that goes straight into the balance cell's inline style.
    /// </summary>
    private static string BalanceColor(decimal amount) =>
        amount > 0 ? "var(--mx-warning)" :
        amount < 0 ? "var(--mx-success)" :
                     "var(--mx-steel-500)";

    private void GoNew()      => Nav.NavigateTo("/suppliers/new");
    private void GoDetail(Guid id) => Nav.NavigateTo($"/suppliers/{id}");
}
