/*
 * Builds a one-day sales report page by hand in the render tree: a date picker, Excel and print
 * buttons, six stat cards and an invoice table with a totals row. On first initialization, and
 * whenever the date input yields a valid yyyy-MM-dd value, ReloadAsync fetches that day's summary
 * into _summary, and both rendering and the Excel export read it. A version counter drops results
 * from loads that a later load has overtaken. The page body is passed as ChildContent to a
 * RequirePermission with code Reports.View, and the Excel button to a nested one with
 * Reports.Export. The Excel download sends exporter bytes to the browser as a base64 data link
 * through JS interop.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using RalteRel.Reports.Excel;
using RalteRel.Reports.Sales;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Reports;

/// <summary>
/// <c>/reports/daily-sales</c> — يومية المبيعات: المبيعات + التحصيل.
/// </summary>
[Route("/reports/daily-sales")]
public class DailySales : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IExcelExporter Excel { get; set; } = default!;
    [Inject] private ISalesReports SalesReportSvc { get; set; } = default!;

    /// <summary>
    /// Starts as today's date in the local time zone of the process running the component, and
    /// feeds the query, the input's value, the Excel subtitle and the file name.
    /// </summary>
    private DateOnly _date = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Stays null until the first load finishes. After a date change the previous day's summary
    /// stays on screen until the new one arrives.
    /// </summary>
    private DailySalesSummary? _summary;

    /// <summary>
    /// Sequence numbers here are local to this builder, so RenderPage can start again at 0 without
    /// clashing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "يومية المبيعات — مدير إكس")));
        builder.CloseComponent();
        builder.OpenComponent<RequirePermission>(3);
        builder.AddComponentParameter(4, "Code", "Reports.View");
        // The body is handed over as a fragment, so whether and when it appears depends on what
        // RequirePermission does with its ChildContent.
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-page-header");
        builder.AddMarkupContent(2,
            "<div><h1 class=\"mx-page-title\">يومية المبيعات</h1>" +
            "<p style=\"color: var(--mx-steel-300); margin: 6px 0 0 0; font-size: 13px;\">" +
            "ملخص شامل للمبيعات في يوم واحد.</p></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "display:flex; gap: 8px; align-items:center;");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "date");
        builder.AddAttribute(7, "class", "mx-auth-input");
        builder.AddAttribute(8, "dir", "ltr");
        builder.AddAttribute(9, "style", "max-width: 180px;");
        // HTML date inputs take their value as yyyy-MM-dd, and OnDateChanged parses it back with
        // the same invariant format.
        builder.AddAttribute(10, "value", _date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // This is a plain onchange handler rather than a binding, so _date changes only when
        // OnDateChanged accepts the value.
        builder.AddAttribute(11, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, OnDateChanged));
        builder.CloseElement();
        builder.OpenComponent<RequirePermission>(12);
        builder.AddComponentParameter(13, "Code", "Reports.Export");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(export =>
        {
            export.OpenElement(15, "button");
            export.AddAttribute(16, "type", "button");
            export.AddAttribute(17, "class", "mx-button-secondary");
            export.AddAttribute(18, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, DownloadExcel));
            export.AddMarkupContent(19, "⬇ Excel");
            export.CloseElement();
        }));
        builder.CloseComponent();
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "mx-button-secondary");
        builder.AddAttribute(23, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, Print));
        builder.AddMarkupContent(24, "🖨 طباعة");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The early return leaves the header and controls visible while the first fetch is
        // pending.
        if (_summary is null)
        {
            builder.AddMarkupContent(25, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        // Copied into a local so the rest of the method works on one non-null reference.
        var summary = _summary;

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "style",
            "display:grid; grid-template-columns: repeat(auto-fit, minmax(160px, 1fr)); gap: 12px; margin-bottom: 16px;");
        builder.AddContent(28, Stat("عدد الفواتير",
            summary.InvoiceCount.ToString(CultureInfo.InvariantCulture), ""));
        // Amounts use N2 with the invariant culture, so 1234.5 shows as "1,234.50". The emphasis
        // flag makes this card larger and gold.
        builder.AddContent(29, Stat("صافي المبيعات",
            summary.NetSales.Amount.ToString("N2", CultureInfo.InvariantCulture),
            summary.NetSales.CurrencyCode, true));
        builder.AddContent(30, Stat("نقدي",
            summary.CashTotal.Amount.ToString("N2", CultureInfo.InvariantCulture),
            summary.CashTotal.CurrencyCode));
        builder.AddContent(31, Stat("بطاقة",
            summary.CardTotal.Amount.ToString("N2", CultureInfo.InvariantCulture),
            summary.CardTotal.CurrencyCode));
        builder.AddContent(32, Stat("تحويل",
            summary.BankTotal.Amount.ToString("N2", CultureInfo.InvariantCulture),
            summary.BankTotal.CurrencyCode));
        builder.AddContent(33, Stat("آجل",
            summary.CreditTotal.Amount.ToString("N2", CultureInfo.InvariantCulture),
            summary.CreditTotal.CurrencyCode));
        builder.CloseElement();

        // The stat cards still render for a day without invoices, and only the table is replaced
        // by a message.
        if (summary.Invoices.Count == 0)
        {
            builder.AddMarkupContent(34, "<div class=\"mx-empty\">لا توجد فواتير في هذا اليوم.</div>");
            return;
        }

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "mx-card");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "style", "overflow:auto;");
        builder.OpenElement(39, "table");
        builder.AddAttribute(40, "class", "mx-table");
        builder.AddMarkupContent(41,
            "<thead><tr><th>الرقم</th><th>الوقت</th><th>العميل</th>" +
            "<th class=\"mx-num\">عدد البنود</th><th class=\"mx-num\">الإجمالي</th>" +
            "<th>الدفع</th></tr></thead>");
        builder.OpenElement(42, "tbody");
        // Sequence numbers stay fixed inside the loop, as repeated content requires. Without keys,
        // rows are diffed by position.
        foreach (var line in summary.Invoices)
        {
            builder.OpenElement(43, "tr");
            builder.OpenElement(44, "td");
            builder.AddAttribute(45, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
            builder.AddContent(46, line.InvoiceNumber);
            builder.CloseElement();
            builder.OpenElement(47, "td");
            // The invoice time is converted with ToLocalTime, so it reflects the time zone of the
            // process running the component.
            builder.AddContent(48, line.InvoiceDate.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.OpenElement(49, "td");
            // A null customer name falls back to a fixed placeholder label. The Excel rows use the
            // same fallback.
            builder.AddContent(50, line.CustomerName ?? "زائر");
            builder.CloseElement();
            builder.OpenElement(51, "td");
            builder.AddAttribute(52, "class", "mx-num");
            builder.AddContent(53, line.LineCount);
            builder.CloseElement();
            builder.OpenElement(54, "td");
            builder.AddAttribute(55, "class", "mx-num");
            builder.AddContent(56, line.Total.Amount.ToString("N2", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.OpenElement(57, "td");
            builder.AddContent(58, line.PaymentSummary);
            builder.CloseElement();
            builder.CloseElement();
        }
        // The totals row spans the first four columns and shows the summary's NetSales, not a sum
        // computed from the listed row totals.
        builder.OpenElement(59, "tr");
        builder.AddAttribute(60, "style", "background: rgba(212,175,55,0.1); font-weight: 700;");
        builder.AddMarkupContent(61, "<td colspan=\"4\">الإجمالي</td>");
        builder.OpenElement(62, "td");
        builder.AddAttribute(63, "class", "mx-num");
        builder.AddContent(64, summary.NetSales.Amount.ToString("N2", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.AddMarkupContent(65, "<td></td>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await ReloadAsync();
    }

    private int _loadVersion;
    /// <summary>
    /// Each call takes a new version number. For example, if load 1 is still awaiting when a date
    /// change starts load 2, the counter becomes 2, and load 1's result is discarded when it
    /// returns.
    /// </summary>
    private async Task ReloadAsync()
    {
        var version = ++_loadVersion;
        var summary = await SalesReportSvc.GetDailySalesAsync(_date);
        if (version != _loadVersion) return;   // a newer load is under way
        _summary = summary;
        // The re-render is requested explicitly, since the result can arrive after the triggering
        // event has finished.
        StateHasChanged();
    }

    private async Task OnDateChanged(ChangeEventArgs e)
    {
        // A cleared or unparsable value fails the parse and leaves both _date and the displayed
        // report unchanged.
        if (e.Value is string s && DateOnly.TryParseExact(
                s, "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var d))
        {
            _date = d;
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Returns a fragment with its own sequence numbering. An empty suffix omits the unit span,
    /// which is how the invoice-count card shows a bare number.
    /// </summary>
    private RenderFragment Stat(string label, string value,
        string suffix, bool emphasis = false) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mx-card");
        builder.AddAttribute(2, "style",
            emphasis
                ? "background: linear-gradient(135deg, rgba(212,175,55,0.12), rgba(212,175,55,0.02)); border: 1px solid rgba(212,175,55,0.3);"
                : "");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "color: var(--mx-steel-400); font-size: 12px;");
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style",
            $"font-family: var(--mx-font-num); font-size: {(emphasis ? "22px" : "18px")};\n                        font-weight: {(emphasis ? 700 : 600)};\n                        color: {(emphasis ? "var(--mx-gold-500)" : "inherit")};");
        builder.AddContent(8, value);
        if (!string.IsNullOrEmpty(suffix))
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "style", "font-size: 11px; color: var(--mx-steel-300);");
            builder.AddContent(11, suffix);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    };

    private async Task DownloadExcel()
    {
        // Nothing is exported before the first load completes.
        if (_summary is null) return;

        // The headers follow the on-screen table columns in the same order, so each row below must
        // supply six values in this order.
        string[] headers =
        {
            "الرقم", "الوقت", "العميل", "عدد البنود", "الإجمالي", "الدفع",
        };

        // Total is passed as the raw amount instead of the N2 text shown on screen, and the time
        // uses the same local HH:mm conversion as the table.
        var rows = _summary.Invoices
            .Select(i => (IReadOnlyList<object?>)[
                i.InvoiceNumber,
                i.InvoiceDate.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
                i.CustomerName ?? "زائر",
                i.LineCount,
                i.Total.Amount,
                i.PaymentSummary,
            ])
            .ToList();

        // Nulls keep the six positions aligned with the headers, putting NetSales under the total
        // column just as the on-screen footer does.
        var totalsRow = new object?[]
        {
            "الإجمالي", null, null, null, _summary.NetSales.Amount, null,
        };

        var xlsx = Excel.BuildTable(
            branding: "مدير إكس",
            title: "يومية المبيعات",
            subtitle: $"تاريخ {_date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}",
            headers: headers,
            rows: rows,
            totals: totalsRow);

        // The file name embeds the selected date in yyyy-MM-dd form, for example
        // daily-sales-<date>.xlsx.
        await DownloadFileAsync($"daily-sales-{_date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.xlsx", xlsx);
    }

    private async Task Print()
    {
        // This prints the whole current browser page, including the header controls.
        await JS.InvokeVoidAsync("window.print");
    }

    private async Task DownloadFileAsync(string fileName, byte[] bytes)
    {
        // The bytes travel to the browser as base64 text inside a data URL, so the whole workbook
        // is passed in a single interop call.
        var base64 = Convert.ToBase64String(bytes);
        // A temporary anchor with a download attribute is added, clicked to start the save under
        // fileName, and then removed from the page again.
        await JS.InvokeVoidAsync("eval", $@"(function() {{
                var link = document.createElement('a');
                link.href = 'data:application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;base64,{base64}';
                link.download = '{fileName}';
                document.body.appendChild(link);
                link.click();
                document.body.removeChild(link);
            }})()"
        );
    }
}
