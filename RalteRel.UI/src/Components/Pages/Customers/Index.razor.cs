/*
 * Renders a customer list page at /customers, building the render tree in code: a search box, four
 * quick filters and a table of matching customers, all inside a RequirePermission component. The
 * search text and the active filter are kept in fields. Initialization and every change to either
 * field call LoadAsync, which builds a CustomerSearchQuery, awaits ICustomerService.SearchAsync
 * and replaces the row list. A version counter discards stale responses, and the _loading flag
 * decides whether RenderPage shows a loading notice, an empty message or the table. Clicking the
 * new-customer button or a row navigates to the create or detail route.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RalteRel.Business.Parties;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Customers;

[Route("/customers")]
public class Index : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ICustomerService Customers { get; set; } = default!;

    private string _search = string.Empty;
    /// <summary>
    /// Holds one of the keys from _filters. LoadAsync tests it only against "debtors", "creditors"
    /// and "inactive", so any other value, "all" included, sets none of the query flags.
    /// </summary>
    private string _activeFilter = "all";
    /// <summary>
    /// Starts true because the first render happens before the initial load returns, so it shows
    /// the loading notice and not the empty message.
    /// </summary>
    private bool _loading = true;
    private List<CustomerListItem> _rows = new();

    /// <summary>
    /// Key drives both the query flags and the active button class, and Ar is the text shown on the
    /// button; array order is display order.
    /// </summary>
    private static readonly (string Key, string Ar)[] _filters = new[]
    {
        ("all",       "الكل"),
        ("debtors",   "المدينون"),
        ("creditors", "الدائنون"),
        ("inactive",  "غير نشطين"),
    };

    /// <summary>
    /// RenderPage is passed as the child content of RequirePermission with the code Customers.View,
    /// while the page title is rendered outside it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "العملاء — مدير إكس")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Customers.View");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder b)
    {
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "mx-page-header");
        b.AddMarkupContent(9, "<h1 class=\"mx-page-title\">العملاء</h1>\n        ");
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "mx-page-tools");
        b.OpenElement(12, "input");
        b.AddAttribute(13, "type", "search");
        b.AddAttribute(14, "class", "mx-search");
        b.AddAttribute(15, "placeholder", "بحث بالاسم أو الكود");
        // The value is rendered from _search and the binder below writes back to it, so the
        // binding updates on each input event rather than on change.
        b.AddAttribute(16, "value", BindConverter.FormatValue(_search));
        // Every keystroke runs a full search; there is no debounce, but only the latest call's
        // results are kept.
        b.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            _search = value;
            await LoadAsync();
        }, _search));
        // Names value as the attribute the binder updates, so the renderer keeps the element's
        // value in step with _search when diffing.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(18, "\n            ");
        // The create button has its own RequirePermission with the code Customers.Edit, nested
        // inside the page-level one.
        b.OpenComponent<RequirePermission>(19);
        b.AddComponentParameter(20, "Code", "Customers.Edit");
        b.AddAttribute(21, "ChildContent", (RenderFragment)(edit =>
        {
            edit.OpenElement(22, "button");
            edit.AddAttribute(23, "type", "button");
            edit.AddAttribute(24, "class", "mx-button-primary");
            edit.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoNew));
            edit.AddMarkupContent(26, "\n                    + عميل جديد\n                ");
            edit.CloseElement();
        }));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(27, "\n\n    ");

        b.OpenElement(28, "div");
        b.AddAttribute(29, "style", "display:flex; gap: 8px; margin-bottom: 16px; flex-wrap: wrap;");
        // Each iteration gets its own key variable, so each button's click lambda calls SetFilter
        // with that button's key, not the last one.
        foreach (var (key, label) in _filters)
        {
            b.OpenElement(30, "button");
            b.AddAttribute(31, "type", "button");
            b.AddAttribute(32, "class", "mx-quick-filter " + (key == _activeFilter ? "active" : ""));
            b.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(key)));
            b.OpenElement(34, "span");
            b.AddContent(35, label);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        // Returning here keeps the header and filters on screen while the body shows only the
        // loading notice.
        if (_loading)
        {
            b.AddMarkupContent(36, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        if (_rows.Count == 0)
        {
            b.OpenElement(37, "div");
            b.AddAttribute(38, "class", "mx-card mx-empty");
            // The empty message depends on _search and the active filter, so "inactive" with no text
            // and no matches does not read as if no customers exist.
            b.AddContent(39, !string.IsNullOrEmpty(_search) ? "لا نتائج لـ \"" + _search + "\"."
                : _activeFilter == "all" ? "لا يوجد عملاء بعد." : "لا يوجد عملاء مطابقون.");
            b.CloseElement();
            return;
        }

        b.OpenElement(40, "div");
        b.AddAttribute(41, "class", "mx-card");
        b.AddAttribute(42, "style", "padding:0; overflow:auto;");
        b.OpenElement(43, "table");
        b.AddAttribute(44, "class", "mx-table");
        b.AddMarkupContent(45, "<thead><tr><th>الاسم</th>\n                        <th>الكود</th>\n                        <th>الهاتف</th>\n                        <th class=\"mx-num\">الرصيد</th>\n                        <th>آخر شراء</th>\n                        <th class=\"mx-num\">إجمالي المشتريات</th>\n                        <th class=\"mx-num\">النقاط</th>\n                        <th>الحالة</th></tr></thead>\n                ");
        b.OpenElement(46, "tbody");
        foreach (var c in _rows)
        {
            b.OpenElement(47, "tr");
            b.AddAttribute(48, "class", "mx-table-row-clickable");
            // Each iteration captures its own c, so clicking a row opens that customer's detail
            // page.
            b.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoDetail(c.Id)));

            b.OpenElement(50, "td");
            b.AddContent(51, c.NameAr);
            b.CloseElement();
            b.AddMarkupContent(52, "\n                            ");

            b.OpenElement(53, "td");
            b.AddAttribute(54, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
            b.AddContent(55, c.Code);
            b.CloseElement();
            b.AddMarkupContent(56, "\n                            ");

            b.OpenElement(57, "td");
            b.AddAttribute(58, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
            b.AddContent(59, c.Phone ?? "—");
            b.CloseElement();
            b.AddMarkupContent(60, "\n                            ");

            // Worked cases: 1234.5 renders as "1,234.50" in the danger colour with the debtor
            // suffix; -20 renders as "-20.00" in the success colour with the creditor suffix; 0
            // renders as "0.00" in the neutral colour with no suffix.
            var balance = c.CurrentBalance.Amount;
            b.OpenElement(61, "td");
            b.AddAttribute(62, "class", "mx-num");
            b.AddAttribute(63, "style", "font-family: var(--mx-font-num); color: " + BalanceColor(balance) + ";");
            b.AddContent(64, balance.ToString("N2", CultureInfo.InvariantCulture));
            if (balance > 0)
                b.AddMarkupContent(65, "<span style=\"font-size: 11px;\"> · مدين</span>");
            else if (balance < 0)
                b.AddMarkupContent(66, "<span style=\"font-size: 11px;\"> · دائن</span>");
            b.CloseElement();
            b.AddMarkupContent(67, "\n                            ");

            b.OpenElement(68, "td");
            // A null date shows a dash. Otherwise the instant is shifted to the running process's
            // local time zone before the date is taken, so a time near midnight UTC can land on a
            // different calendar day.
            b.AddContent(69, c.LastInvoiceAt?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—");
            b.CloseElement();
            b.AddMarkupContent(70, "\n                            ");

            b.OpenElement(71, "td");
            b.AddAttribute(72, "class", "mx-num");
            b.AddContent(73, c.TotalPurchases.Amount.ToString("N2", CultureInfo.InvariantCulture));
            b.CloseElement();
            b.AddMarkupContent(74, "\n                            ");

            b.OpenElement(75, "td");
            b.AddAttribute(76, "class", "mx-num");
            b.AddContent(77, c.LoyaltyPoints);
            b.CloseElement();
            b.AddMarkupContent(78, "\n                            ");

            b.OpenElement(79, "td");
            if (c.IsActive)
                b.AddMarkupContent(80, "<span class=\"mx-badge mx-badge-success\">نشط</span>");
            else
                b.AddMarkupContent(81, "<span class=\"mx-badge mx-badge-danger\">موقوف</span>");
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// ComponentBase renders once when this task first yields and again when it completes, which is
    /// what makes the loading notice appear before the rows.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Runs through an EventCallback bound to this component, so the page re-renders after the
    /// handler's first await and again when the load finishes.
    /// </summary>
    private async Task SetFilter(string key)
    {
        _activeFilter = key;
        await LoadAsync();
    }

    private int _loadVersion;
    private async Task LoadAsync()
    {
        // Example: typing "a" starts load 1, then "ab" starts load 2. If load 1 returns last, its
        // version 1 no longer matches 2 and its result is dropped.
        var version = ++_loadVersion;
        _loading = true;
        // Whitespace-only text is sent as null, so it searches with no text filter. Page stays 1,
        // so at most the first 200 rows are requested.
        var q = new CustomerSearchQuery(
            Text:         string.IsNullOrWhiteSpace(_search) ? null : _search,
            DebtorsOnly:  _activeFilter == "debtors",
            CreditorsOnly:_activeFilter == "creditors",
            InactiveOnly: _activeFilter == "inactive",
            Page: 1, PageSize: 200);

        var result = await Customers.SearchAsync(q);
        if (version != _loadVersion) return;   // a newer load is under way
        // Only the load whose version still matches clears _loading. A superseded load returns
        // earlier and leaves the flag for the newer one to clear.
        _rows = result.Items.ToList();
        _loading = false;
    }

    /// <summary>
    /// Uses the same sign tests as the debtor and creditor suffixes in the balance cell, so colour
    /// and suffix agree; zero gets the neutral colour.
    /// </summary>
    private static string BalanceColor(decimal amount) => amount switch
    {
        > 0 => "var(--mx-danger)",   // they owe us
        < 0 => "var(--mx-success)",  // we owe them
        _   => "var(--mx-steel-500)"
    };

    private void GoNew() => Nav.NavigateTo("/customers/new");
    private void GoDetail(Guid id) => Nav.NavigateTo($"/customers/{id}");
}
