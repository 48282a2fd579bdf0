/*
 * Renders a receivables or payables aging page, choosing between them by whether the current URI
 * contains "/ap-aging". OnInitializedAsync fetches the matching report from the injected party
 * report service into _report. BuildRenderTree shows a loading note until that report arrives,
 * then one card per bucket, a grand total card and a table of rows sorted by balance. A
 * LocationChanged subscription, made in OnInitialized and removed in Dispose, reloads the report
 * when navigation moves between the two routes. The Excel button builds a workbook from the same
 * report and hands it to the browser through JS interop, and the print button opens the browser's
 * print dialog.
 */
#pragma warning disable 1591

namespace RalteRel.UI.Components.Pages.Reports
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
using System.Net.Http;

using Microsoft.AspNetCore.Authorization;

using Microsoft.AspNetCore.Components.Authorization;

using Microsoft.AspNetCore.Components.Forms;

using Microsoft.AspNetCore.Components.Routing;

using Microsoft.AspNetCore.Components.Web;

using Microsoft.AspNetCore.Components.Web.Virtualization;

using Microsoft.JSInterop;

using global::MudBlazor;

using RalteRel.UI;

using RalteRel.UI.Components;

using RalteRel.UI.Components.Authorization;

using RalteRel.UI.Components.Layout;

    [Microsoft.AspNetCore.Components.RouteAttribute("/reports/ar-aging")]
    [Microsoft.AspNetCore.Components.RouteAttribute("/reports/ap-aging")]
    public partial class Aging : global::Microsoft.AspNetCore.Components.ComponentBase, global::System.IDisposable
    {
        #pragma warning disable 1998
        /// <summary>
        /// The integer first argument of each builder call is a fixed sequence number the renderer
        /// uses to match output between renders, so inside the loops every iteration repeats the
        /// same numbers.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The page title sits outside the permission wrapper and picks supplier or customer
            // text from _isSupplier before appending a fixed suffix.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, 
 _isSupplier ? "تقادم الموردين" : "تقادم العملاء"

                );
                __builder2.AddMarkupContent(3, " — مدير إكس");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(4, "\n\n");
            // Everything after the title is rendered only as the child content of
            // RequirePermission with code "Reports.View".
            __builder.OpenComponent<global::RalteRel.UI.Components.Authorization.RequirePermission>(5);
            __builder.AddComponentParameter(6, "Code", "Reports.View");
            __builder.AddAttribute(7, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(8, "div");
                __builder2.AddAttribute(9, "class", "mx-page-header");
                __builder2.OpenElement(10, "div");
                __builder2.OpenElement(11, "h1");
                __builder2.AddAttribute(12, "class", "mx-page-title");
                __builder2.AddContent(13, 
 _isSupplier ? "تقادم ذمم الموردين" : "تقادم ذمم العملاء"

                );
                __builder2.CloseElement();
                __builder2.AddMarkupContent(14, "\n            ");
                __builder2.AddMarkupContent(15, "<p style=\"color: var(--mx-steel-300); margin: 6px 0 0 0; font-size: 13px;\">\n                توزيع الديون المستحقة بحسب عمر آخر معاملة.\n            </p>");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(16, "\n        ");
                __builder2.OpenElement(17, "div");
                __builder2.AddAttribute(18, "style", "display:flex; gap: 8px;");
                // The Excel button goes through a second RequirePermission with code
                // "Reports.Export", while the print button that follows has no such wrapper.
                __builder2.OpenComponent<global::RalteRel.UI.Components.Authorization.RequirePermission>(19);
                __builder2.AddComponentParameter(20, "Code", "Reports.Export");
                __builder2.AddAttribute(21, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(22, "button");
                    __builder3.AddAttribute(23, "type", "button");
                    __builder3.AddAttribute(24, "class", "mx-button-secondary");
                    __builder3.AddAttribute(25, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                DownloadExcel

                    ));
                    __builder3.AddMarkupContent(26, "⬇ Excel");
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(27, "\n            ");
                __builder2.OpenElement(28, "button");
                __builder2.AddAttribute(29, "type", "button");
                __builder2.AddAttribute(30, "class", "mx-button-secondary");
                __builder2.AddAttribute(31, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                            Print

                ));
                __builder2.AddMarkupContent(32, "🖨");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
 // _report starts as null through default!, and the renderer can draw once before the awaited
 // service call in OnInitializedAsync finishes, so this branch shows the loading message in that
 // window.
 if (_report is null)
{

                __builder2.AddMarkupContent(33, "<div class=\"mx-empty\">جاري التحميل…</div>");
}
else
{

                __builder2.OpenElement(34, "div");
                __builder2.AddAttribute(35, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(180px, 1fr)); gap: 12px; margin-bottom: 16px;");
         // Produces one card per bucket in the report's own order, showing the label, the bucket
         // total formatted with "N2" under the invariant culture (1234.5 becomes "1,234.50") and
         // the number of accounts it holds.
         foreach (var b in _report.Buckets)
        {

                    __builder2.OpenElement(36, "div");
                    __builder2.AddAttribute(37, "class", "mx-card");
                    __builder2.OpenElement(38, "div");
                    __builder2.AddAttribute(39, "style", "color: var(--mx-steel-400); font-size: 12px;");
                    __builder2.AddContent(40, 
                                                b.Label

                    );
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(41, "\n                    ");
                    __builder2.OpenElement(42, "div");
                    __builder2.AddAttribute(43, "style", "font-family: var(--mx-font-num); font-size: 18px; font-weight: 600;");
                    __builder2.AddContent(44, 
                                                                                                                 b.Total.Amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)

                    );
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(45, "\n                    ");
                    __builder2.OpenElement(46, "div");
                    __builder2.AddAttribute(47, "style", "font-size: 11px; color: var(--mx-steel-500);");
                    __builder2.AddContent(48, 
                                                                              b.Count

                    );
                    __builder2.AddMarkupContent(49, " حساب");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
        }

                // The grand total card is placed after the bucket cards inside the same grid, so
                // it takes the next auto-fit cell.
                __builder2.OpenElement(50, "div");
                __builder2.AddAttribute(51, "class", "mx-card");
                __builder2.AddAttribute(52, "style", "background: linear-gradient(135deg, rgba(212,175,55,0.12), rgba(212,175,55,0.02)); border: 1px solid rgba(212,175,55,0.3);");
                __builder2.AddMarkupContent(53, "<div style=\"color: var(--mx-gold-300); font-size: 12px;\">الإجمالي</div>\n                ");
                __builder2.OpenElement(54, "div");
                __builder2.AddAttribute(55, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700; color: var(--mx-gold-500);");
                __builder2.AddContent(56, 
                                                                                                                    _report.GrandTotal.Amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)

                );
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
        // With no rows, the bucket cards and the total still show, and only the table is replaced
        // by an empty-state message.
        if (_report.Rows.Count == 0)
        {

                __builder2.AddMarkupContent(57, "<div class=\"mx-empty\">لا توجد ذمم مستحقة.</div>");
        }
        else
        {

                __builder2.OpenElement(58, "div");
                __builder2.AddAttribute(59, "class", "mx-card");
                __builder2.OpenElement(60, "table");
                __builder2.AddAttribute(61, "class", "mx-table");
                __builder2.AddMarkupContent(62, "<thead><tr><th>الرمز</th>\n                            <th>الاسم</th>\n                            <th class=\"mx-num\">الرصيد</th>\n                            <th>آخر معاملة</th>\n                            <th>الفئة العمرية</th></tr></thead>\n                    ");
                __builder2.OpenElement(63, "tbody");
                         // Sorting is done here for display only, largest balance first; LINQ
                         // leaves the Rows list itself in its original order, so the Excel export
                         // keeps the service's order.
                         foreach (var p in _report.Rows.OrderByDescending(x => x.CurrentBalance.Amount))
                        {

                    __builder2.OpenElement(64, "tr");
                    __builder2.OpenElement(65, "td");
                    __builder2.AddAttribute(66, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
                    __builder2.AddContent(67, 
                                                                                          p.Code

                    );
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(68, "\n                                ");
                    __builder2.OpenElement(69, "td");
                    __builder2.AddContent(70, 
                                     p.NameAr

                    );
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(71, "\n                                ");
                    __builder2.OpenElement(72, "td");
                    __builder2.AddAttribute(73, "class", "mx-num");
                    __builder2.AddAttribute(74, "style", "font-weight: 600;");
                    __builder2.AddContent(75, 
                                                              p.CurrentBalance.Amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)

                    );
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(76, "\n                                ");
                    __builder2.OpenElement(77, "td");
                    // A LastActivity value is converted to local time and formatted as yyyy-MM-dd,
                    // and a missing one shows a dash.
                    __builder2.AddContent(78, 
                                     p.LastActivity?.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "—"

                    );
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(79, "\n                                ");
                    __builder2.OpenElement(80, "td");
                    __builder2.AddContent(81, 
                                     p.Bucket

                    );
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                        }

                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
        }
    }

            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
       
    /// <summary>
    /// OnLocationChanged also calls this method, so it recomputes _isSupplier from the full URI on
    /// every call instead of relying on route parameters, and only one of the two service methods
    /// is awaited per call.
    /// </summary>
    protected override async System.Threading.Tasks.Task OnInitializedAsync()
    {
        // A URI containing "/ap-aging" anywhere selects the supplier report, and every other URI,
        // including the "/reports/ar-aging" route, selects customers.
        _isSupplier = Nav.Uri.Contains("/ap-aging");
        _report = _isSupplier
            ? await PartyReportSvc.GetSupplierAgingAsync()
            : await PartyReportSvc.GetCustomerAgingAsync();
    }

    /// <summary>
    /// In the component lifecycle this runs before OnInitializedAsync, so the handler is attached
    /// before the first load; Dispose detaches it so the navigation manager stops referencing this
    /// instance.
    /// </summary>
    protected override void OnInitialized() => Nav.LocationChanged += OnLocationChanged;

    // A link between the two aging routes keeps this instance and sets no parameters, so the
    // report is loaded again for the route now shown; other locations are left to the router.
    private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Only exact base-relative paths match, so a query string or a trailing slash on either
        // route makes the handler return without reloading.
        if (Nav.ToBaseRelativePath(e.Location) is not ("reports/ar-aging" or "reports/ap-aging")) return;
        // The navigation event is not a component event callback, so the reload is marshalled
        // through InvokeAsync onto the renderer's context and StateHasChanged is called explicitly
        // to redraw with the new report.
        await InvokeAsync(async () => { await OnInitializedAsync(); StateHasChanged(); });
    }

    public void Dispose() => Nav.LocationChanged -= OnLocationChanged;

    private async System.Threading.Tasks.Task DownloadExcel()
    {
        // A click that arrives while the report is still loading does nothing.
        if (_report is null) return;
        // The header order matches the on-screen table columns, and each row array below must keep
        // the same five positions.
        var headers = new[] { "الرمز", "الاسم", "الرصيد", "آخر معاملة", "الفئة العمرية" };
        // Balances go in as raw decimals rather than formatted strings, and a missing LastActivity
        // becomes a null cell instead of the dash used on screen.
        var rows = _report.Rows.Select(r => (object[])
        [
            r.Code, r.NameAr, r.CurrentBalance.Amount,
            r.LastActivity?.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), r.Bucket
        ]).ToList();
        // The total row puts its label in the first column and the grand total under the balance
        // column, with null placeholders keeping the five-column shape.
        var total = new object[] { "الإجمالي", null!, _report.GrandTotal.Amount, null!, null! };
        // Passes a fixed heading, the supplier or customer title and an "as of" subtitle carrying
        // today's date, followed by the header, the data rows and the total row.
        var bytes = Excel.BuildTable(
            "مدير إكس",
            _isSupplier ? "تقادم الموردين" : "تقادم العملاء",
            $"كما في {DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}",
            headers, rows, total);
        // The file name is the route key, a hyphen, today's date and ".xlsx", which gives
        // ap-aging-yyyy-MM-dd.xlsx for the supplier page.
        var key = _isSupplier ? "ap-aging" : "ar-aging";
        await Download($"{key}-{DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}.xlsx", bytes);
    }
    /// <summary>
    /// Calls the browser's own print dialog, which prints the whole rendered page and not only the
    /// table.
    /// </summary>
    private async System.Threading.Tasks.Task Print()
        => await JS.InvokeVoidAsync("window.print");

    private async System.Threading.Tasks.Task Download(string fileName, byte[] bytes)
    {
        // The workbook is embedded as a base64 data URL on a temporary anchor, which is added,
        // clicked and removed so the browser saves it under fileName; the whole file travels in
        // one interop call.
        var b64 = System.Convert.ToBase64String(bytes);
        await JS.InvokeVoidAsync("eval",
            $"(function(){{var l=document.createElement('a');l.href='data:application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;base64,{b64}';l.download='{fileName}';document.body.appendChild(l);l.click();document.body.removeChild(l);}})()");
    }
        /// <summary>
        /// Reads the current URI when loading and raises the LocationChanged events that trigger
        /// reloads.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::Microsoft.AspNetCore.Components.NavigationManager Nav { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
        /// <summary>
        /// Turns the title, headers, rows and total into the workbook bytes that DownloadExcel
        /// sends on.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::RalteRel.Reports.Excel.IExcelExporter Excel { get; set; } = default!;
        /// <summary>
        /// Supplies both aging queries, and _isSupplier decides which of them runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::RalteRel.Reports.Parties.IPartyReports PartyReportSvc { get; set; } = default!;
    }
}
#pragma warning restore 1591
