/*
 * Renders a report page, behind a view permission, that lists per-cashier sales for the current
 * month or year and lets the user switch period, export the rows to Excel or print.
 * OnInitializedAsync and both period buttons go through ReloadAsync, which fetches rows for the
 * range picked by _rangeKey and stores them with that range in _rows and _range. The render method
 * reads those fields to show a loading note, an empty note or the table. DownloadExcel reuses the
 * same rows and range, builds workbook bytes with the injected exporter and passes them to
 * Download, which starts a browser download through JavaScript interop.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using RalteRel.Core.ValueObjects;
using RalteRel.Reports.Excel;
using RalteRel.Reports.Sales;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Reports;

[Route("/reports/sales-by-cashier")]
public class SalesByCashier : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IExcelExporter Excel { get; set; } = default!;
    [Inject] private ISalesReports SalesReportSvc { get; set; } = default!;

    /// <summary>
    /// "year" picks the current year and any other value, including the default "month", picks the
    /// current month.
    /// </summary>
    private string _rangeKey = "month";
    /// <summary>
    /// Null until the first load finishes, which shows as a loading message; an empty list shows a
    /// no-data message instead.
    /// </summary>
    private List<CashierRow>? _rows;
    /// <summary>
    /// Written together with _rows in ReloadAsync, so it describes the rows currently held; before
    /// the first load it is the default value.
    /// </summary>
    private DateRange _range;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "المبيعات بحسب الكاشير — مدير إكس")));
        builder.CloseComponent();

        // BuildPage is passed as the child content of a permission component keyed by a code, so
        // whether the page body renders is up to that component.
        builder.OpenComponent<RequirePermission>(3);
        builder.AddComponentParameter(4, "Code", "Reports.View");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildPage);
        builder.CloseComponent();
    }

    private void BuildPage(RenderTreeBuilder page)
    {
        page.OpenElement(10, "div");
        page.AddAttribute(11, "class", "mx-page-header");
        page.AddMarkupContent(12, "<div><h1 class=\"mx-page-title\">المبيعات بحسب الكاشير</h1></div>");

        page.OpenElement(13, "div");
        page.AddAttribute(14, "style", "display:flex; gap: 8px;");

        page.OpenElement(15, "button");
        page.AddAttribute(16, "type", "button");
        // The key is set before the reload awaits, so the highlight moves on the click's first
        // render while the previous rows are still shown.
        page.AddAttribute(17, "class", "mx-quick-filter " + (_rangeKey == "month" ? "active" : ""));
        page.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            _rangeKey = "month";
            await ReloadAsync();
        }));
        page.AddContent(19, "هذا الشهر");
        page.CloseElement();

        page.OpenElement(20, "button");
        page.AddAttribute(21, "type", "button");
        page.AddAttribute(22, "class", "mx-quick-filter " + (_rangeKey == "year" ? "active" : ""));
        page.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            _rangeKey = "year";
            await ReloadAsync();
        }));
        page.AddContent(24, "هذه السنة");
        page.CloseElement();

        // The export button has its own permission code, so a user who can view the report may
        // still not see it.
        page.OpenComponent<RequirePermission>(25);
        page.AddComponentParameter(26, "Code", "Reports.Export");
        page.AddAttribute(27, "ChildContent", (RenderFragment)(export =>
        {
            export.OpenElement(28, "button");
            export.AddAttribute(29, "type", "button");
            export.AddAttribute(30, "class", "mx-button-secondary");
            export.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadExcel));
            export.AddContent(32, "⬇ Excel");
            export.CloseElement();
        }));
        page.CloseComponent();

        page.OpenElement(33, "button");
        page.AddAttribute(34, "type", "button");
        page.AddAttribute(35, "class", "mx-button-secondary");
        page.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Print));
        page.AddContent(37, "🖨");
        page.CloseElement();

        page.CloseElement();
        page.CloseElement();

        // Both early returns come after the header is closed, so the buttons stay usable while
        // loading or when there is nothing to show.
        if (_rows is null)
        {
            page.AddMarkupContent(40, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }
        if (_rows.Count == 0)
        {
            page.AddMarkupContent(41, "<div class=\"mx-empty\">لا توجد بيانات.</div>");
            return;
        }

        page.OpenElement(42, "div");
        page.AddAttribute(43, "class", "mx-card");
        page.OpenElement(44, "table");
        page.AddAttribute(45, "class", "mx-table");
        page.AddMarkupContent(46,
            "<thead><tr><th>الكاشير</th>" +
            "<th class=\"mx-num\">عدد الفواتير</th>" +
            "<th class=\"mx-num\">الإجمالي</th>" +
            "<th class=\"mx-num\">نقدي</th>" +
            "<th class=\"mx-num\">غير نقدي</th></tr></thead>");
        page.OpenElement(47, "tbody");
        // The same sequence numbers repeat for every row and no key is set, so Blazor diffs rows
        // by position.
        foreach (var row in _rows)
        {
            page.OpenElement(48, "tr");

            page.OpenElement(49, "td");
            page.AddContent(50, row.CashierName);
            page.CloseElement();

            page.OpenElement(51, "td");
            page.AddAttribute(52, "class", "mx-num");
            page.AddContent(53, row.InvoiceCount);
            page.CloseElement();

            page.OpenElement(54, "td");
            page.AddAttribute(55, "class", "mx-num");
            page.AddAttribute(56, "style", "font-weight: 600;");
            // N2 with the invariant culture shows 1234.5 as 1,234.50 whatever the user's culture.
            page.AddContent(57, row.Total.Amount.ToString("N2", CultureInfo.InvariantCulture));
            page.CloseElement();

            page.OpenElement(58, "td");
            page.AddAttribute(59, "class", "mx-num");
            page.AddContent(60, row.Cash.Amount.ToString("N2", CultureInfo.InvariantCulture));
            page.CloseElement();

            page.OpenElement(61, "td");
            page.AddAttribute(62, "class", "mx-num");
            page.AddContent(63, row.NonCash.Amount.ToString("N2", CultureInfo.InvariantCulture));
            page.CloseElement();

            page.CloseElement();
        }
        page.CloseElement();
        page.CloseElement();
        page.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await ReloadAsync();

    private int _loadVersion;
    private async Task ReloadAsync()
    {
        // Each call takes a new version before awaiting; if month then year are clicked quickly,
        // the month call returns with version 1 while _loadVersion is 2 and drops its result, so
        // only the latest request writes _rows and _range.
        var version = ++_loadVersion;
        var range = _rangeKey == "year" ? DateRange.ThisYear() : DateRange.ThisMonth();
        var rows = await SalesReportSvc.GetSalesByCashierAsync(range);
        if (version != _loadVersion) return;   // a newer load is under way
        _rows = rows;
        _range = range;
    }

    private async Task DownloadExcel()
    {
        // Nothing to export before the first load completes.
        if (_rows is null) return;
        var headers = new[] { "الكاشير", "عدد الفواتير", "الإجمالي", "نقدي", "غير نقدي" };
        // Each row becomes an object array in header order, carrying the raw amounts rather than
        // the formatted strings shown on screen.
        var rows = _rows.Select(r => (IReadOnlyList<object>)new object[]
        {
            r.CashierName, r.InvoiceCount, r.Total.Amount, r.Cash.Amount, r.NonCash.Amount
        }).ToList();
        // The range is the one the rows on screen were loaded for, so an export made after a
        // month or year boundary still carries their period and file name.
        var range = _range;
        var bytes = Excel.BuildTable(
            "مدير إكس", "المبيعات بحسب الكاشير",
            $"الفترة {range}", headers, rows);
        // The start date is formatted with the invariant culture, so the file name does not vary
        // with the user's culture.
        await Download($"sales-by-cashier-{range.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.xlsx", bytes);
    }

    /// <summary>
    /// Opens the browser's print dialog for the whole window, so it prints whatever the page shows
    /// at that moment.
    /// </summary>
    private async Task Print() =>
        await JS.InvokeVoidAsync("window.print");

    private async Task Download(string fileName, byte[] bytes)
    {
        var b64 = Convert.ToBase64String(bytes);
        // The script builds a temporary link holding the workbook as a Base64 data URL, clicks it
        // to start the download and removes it again.
        await JS.InvokeVoidAsync("eval",
            $"(function(){{var l=document.createElement('a');l.href='data:application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;base64,{b64}';l.download='{fileName}';document.body.appendChild(l);l.click();document.body.removeChild(l);}})()");
    }
}
