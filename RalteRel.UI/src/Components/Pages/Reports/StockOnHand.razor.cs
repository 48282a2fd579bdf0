/*
 * Renders a stock report page for two routes, showing either every product's stock or only the
 * products below their minimum level, chosen from the URL. On load, the mode is read from the URL,
 * and ReloadAsync fetches the matching report from IInventoryReports into _report. BuildBody then
 * renders that report as a header with item count and grand total, export and print buttons, and a
 * table ending in a totals row. A link between the two routes repeats the read and reload through
 * the LocationChanged handler, which OnInitialized attaches and Dispose removes. The Excel button
 * turns the same _report into a workbook through IExcelExporter and hands it to the browser over
 * JS interop.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using RalteRel.Reports.Excel;
using RalteRel.Reports.Inventory;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Reports;

/// <summary>تقرير المخزون الحالي + تقرير النواقص.</summary>
[Route("/reports/stock-on-hand")]
[Route("/reports/low-stock")]
public class StockOnHand : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IExcelExporter Excel { get; set; } = default!;
    [Inject] private IInventoryReports InvReports { get; set; } = default!;

    /// <summary>
    /// _lowOnly picks the low-stock variant for titles, data source and export file name; _report
    /// stays null until the first load finishes, and both rendering and export check for that.
    /// </summary>
    private bool   _lowOnly;
    private StockOnHandReport? _report;

    /// <summary>
    /// The tree is written by hand, and each sequence number is a fixed constant tied to its source
    /// position so the renderer can diff frames; numbers must not be computed at run time or shared
    /// between different call sites.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _lowOnly ? "تحت الحد" : "المخزون الحالي");
            title.AddMarkupContent(3, " — مدير إكس");
        }));
        builder.CloseComponent();

        // The whole body is passed as ChildContent to RequirePermission with code Reports.View, so
        // whatever that component does with its child applies to the entire report.
        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Reports.View");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildBody);
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder b)
    {
        var inv = CultureInfo.InvariantCulture;

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "mx-page-header");

        b.OpenElement(12, "div");
        b.OpenElement(13, "h1");
        b.AddAttribute(14, "class", "mx-page-title");
        b.AddContent(15, _lowOnly ? "المنتجات تحت الحد الأدنى" : "المخزون الحالي");
        b.CloseElement();

        b.OpenElement(16, "p");
        b.AddAttribute(17, "style", "color: var(--mx-steel-300); margin: 6px 0 0 0; font-size: 13px;");
        // Until the first load finishes, the subtitle paragraph is rendered empty.
        if (_report is not null)
        {
            b.OpenElement(18, "span");
            b.AddContent(19, _report.TotalItems);
            b.AddMarkupContent(20, " منتج · إجمالي القيمة ");
            // N2 with the invariant culture gives grouping and two decimals whatever the user's
            // culture, so 1234.5 shows as 1,234.50.
            b.AddContent(21, _report.GrandTotal.Amount.ToString("N2", inv));
            b.AddContent(22, " ");
            b.AddContent(23, _report.Currency);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(24, "div");
        b.AddAttribute(25, "style", "display:flex; gap: 8px;");

        // Only the Excel button is nested in a second RequirePermission with Reports.Export; the
        // print button sits outside it.
        b.OpenComponent<RequirePermission>(26);
        b.AddComponentParameter(27, "Code", "Reports.Export");
        b.AddAttribute(28, "ChildContent", (RenderFragment)(export =>
        {
            export.OpenElement(29, "button");
            export.AddAttribute(30, "type", "button");
            export.AddAttribute(31, "class", "mx-button-secondary");
            export.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadExcel));
            export.AddMarkupContent(33, "⬇ Excel");
            export.CloseElement();
        }));
        b.CloseComponent();

        b.OpenElement(34, "button");
        b.AddAttribute(35, "type", "button");
        b.AddAttribute(36, "class", "mx-button-secondary");
        b.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Print));
        b.AddMarkupContent(38, "🖨");
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();

        // The header and buttons are always drawn first; while _report is null only a loading note
        // follows, and DownloadExcel also returns early in that state.
        if (_report is null)
        {
            b.AddMarkupContent(39, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        // An empty report skips the table entirely, so no totals row appears either, though the
        // header still shows the count and total.
        if (_report.Rows.Count == 0)
        {
            b.OpenElement(40, "div");
            b.AddAttribute(41, "class", "mx-empty");
            b.AddContent(42, _lowOnly ? "لا توجد منتجات تحت الحد." : "لا توجد منتجات.");
            b.CloseElement();
            return;
        }

        b.OpenElement(43, "div");
        b.AddAttribute(44, "class", "mx-card");
        b.OpenElement(45, "div");
        b.AddAttribute(46, "style", "overflow:auto;");
        b.OpenElement(47, "table");
        b.AddAttribute(48, "class", "mx-table");
        b.AddMarkupContent(49,
            "<thead><tr><th>الرمز</th><th>المنتج</th><th>التصنيف</th>" +
            "<th class=\"mx-num\">الكمية</th><th class=\"mx-num\">الحد الأدنى</th>" +
            "<th class=\"mx-num\">التكلفة</th><th class=\"mx-num\">القيمة</th>" +
            "<th>الحالة</th></tr></thead>");

        b.OpenElement(50, "tbody");
        // Every row reuses the same sequence numbers, which is how repeated content from one
        // source location is built; rows carry no key, so they are matched by position.
        foreach (var row in _report.Rows)
        {
            b.OpenElement(51, "tr");

            b.OpenElement(52, "td");
            b.AddAttribute(53, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
            b.AddContent(54, row.Code);
            b.CloseElement();

            b.OpenElement(55, "td");
            b.AddContent(56, row.NameAr);
            b.CloseElement();

            b.OpenElement(57, "td");
            b.AddContent(58, row.Category ?? "—");
            b.CloseElement();

            b.OpenElement(59, "td");
            b.AddAttribute(60, "class", "mx-num");
            b.AddAttribute(61, "style", "color: " + StatusColor(row.Status) + ";");
            // The format 0.### drops trailing zeros and keeps up to three decimals, so 3 shows as
            // 3, 12.50 as 12.5 and 1.23456 as 1.235.
            b.AddContent(62, row.Quantity.ToString("0.###", inv));
            b.CloseElement();

            b.OpenElement(63, "td");
            b.AddAttribute(64, "class", "mx-num");
            b.AddContent(65, row.MinLevel.ToString("0.###", inv));
            b.CloseElement();

            b.OpenElement(66, "td");
            b.AddAttribute(67, "class", "mx-num");
            b.AddContent(68, row.UnitCost.Amount.ToString("N2", inv));
            b.CloseElement();

            b.OpenElement(69, "td");
            b.AddAttribute(70, "class", "mx-num");
            b.AddContent(71, row.Value.Amount.ToString("N2", inv));
            b.CloseElement();

            b.OpenElement(72, "td");
            b.OpenElement(73, "span");
            b.AddAttribute(74, "style",
                "font-size: 11px; padding: 2px 8px; border-radius: 4px; background: " +
                StatusBg(row.Status) + "; color: " + StatusColor(row.Status) + ";");
            b.AddContent(75, row.Status);
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }

        b.OpenElement(76, "tr");
        b.AddAttribute(77, "style", "background: rgba(212,175,55,0.1); font-weight: 700;");
        // The colspan of 6 covers code through cost so the total lands under the value column, and
        // the trailing empty cell fills the status column, keeping eight cells to match the eight
        // headers.
        b.AddMarkupContent(78, "<td colspan=\"6\">إجمالي القيمة</td>");
        b.OpenElement(79, "td");
        b.AddAttribute(80, "class", "mx-num");
        b.AddContent(81, _report.GrandTotal.Amount.ToString("N2", inv));
        b.CloseElement();
        b.AddMarkupContent(82, "<td></td>");
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Both routes map to this component, and the URL alone picks the mode. It is read here at
        // initialization and again on a link between the two routes (OnLocationChanged), so
        // "/low-stock" must stay a substring of the low-stock route and of no other route.
        _lowOnly = Nav.Uri.Contains("/low-stock");
        await ReloadAsync();
    }

    /// <summary>
    /// OnInitialized runs before OnInitializedAsync, so the handler is attached before the first
    /// load starts.
    /// </summary>
    protected override void OnInitialized() => Nav.LocationChanged += OnLocationChanged;

    /// <summary>
    /// A link between the two routes keeps this instance and sets no parameters, so the mode and
    /// report are read again for the route now shown; other locations are left to the router.
    /// </summary>
    private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // ToBaseRelativePath strips the app base, so this needs the exact relative path; the same
        // route with a query string or a trailing slash does not match and is ignored.
        if (Nav.ToBaseRelativePath(e.Location) is not ("reports/stock-on-hand" or "reports/low-stock")) return;
        // The work is routed through InvokeAsync to run on the component's dispatcher, and
        // StateHasChanged is needed because this event handler does not trigger a render by
        // itself.
        await InvokeAsync(async () => { await OnInitializedAsync(); StateHasChanged(); });
    }

    public void Dispose() => Nav.LocationChanged -= OnLocationChanged;

    /// <summary>
    /// _report is replaced in one assignment after the await, so the previous report stays on
    /// screen during a reload.
    /// </summary>
    private async Task ReloadAsync()
    {
        _report = _lowOnly
            ? await InvReports.GetLowStockAsync()
            : await InvReports.GetStockOnHandAsync();
    }

    /// <summary>
    /// Status text must equal these literals exactly, and any other value falls to the success
    /// colour; StatusBg uses the same cases, so the two switches must change together.
    /// </summary>
    private static string StatusColor(string s) => s switch
    {
        "نفد"     => "var(--mx-danger)",
        "تحت الحد" => "var(--mx-warning)",
        _          => "var(--mx-success)"
    };

    private static string StatusBg(string s) => s switch
    {
        "نفد"     => "rgba(176,42,55,0.15)",
        "تحت الحد" => "rgba(212,175,55,0.15)",
        _          => "rgba(45,122,74,0.15)"
    };

    private async Task DownloadExcel()
    {
        if (_report is null) return;
        // The column order here must match both the row arrays below and the on-screen table.
        string[] headers = { "الرمز", "المنتج", "التصنيف", "الكمية", "الحد الأدنى", "التكلفة", "القيمة", "الحالة" };
        // Numbers are passed unformatted rather than as the N2 strings shown on screen, and a null
        // category becomes an empty string instead of the dash used in the table.
        var rows = _report.Rows.Select(r => (IReadOnlyList<object>)new object[]
        {
            r.Code, r.NameAr, r.Category ?? "",
            r.Quantity, r.MinLevel, r.UnitCost.Amount, r.Value.Amount, r.Status
        }).ToList();

        // The totals row has one slot per header: the label goes in the first, the grand total in
        // the seventh under the value header, and the rest are null.
        object?[] totalsRow = { "إجمالي القيمة", null, null, null, null, null,
                                _report.GrandTotal.Amount, null };

        byte[] bytes = Excel.BuildTable(
            branding:  "مدير إكس",
            title:     _lowOnly ? "تحت الحد الأدنى" : "المخزون الحالي",
            subtitle:  $"كما في {DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}",
            headers:   headers, rows: rows, totals: totalsRow!);
        // The file name is the mode slug plus today's date in yyyy-MM-dd, for example
        // low-stock-yyyy-MM-dd.xlsx, and the subtitle uses the same date format.
        var name = _lowOnly ? "low-stock" : "stock-on-hand";
        await Download($"{name}-{DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.xlsx", bytes);
    }

    /// <summary>
    /// This prints the whole browser page through window.print, not a separate report document.
    /// </summary>
    private async Task Print() => await JS.InvokeVoidAsync("window.print");

    private async Task Download(string fileName, byte[] bytes)
    {
        // The workbook is base64-encoded into a data URL, and a temporary anchor with the download
        // attribute is added, clicked and removed so the browser saves it under fileName.
        string b64 = Convert.ToBase64String(bytes);
        await JS.InvokeVoidAsync("eval", $"(function(){{var l=document.createElement('a');l.href='data:application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;base64,{b64}';l.download='{fileName}';document.body.appendChild(l);l.click();document.body.removeChild(l);}})()");
    }
}
