/*
 * Renders a Blazor page, built by hand through a RenderTreeBuilder, that lists stock counts and
 * lets the user start a new one. On initialization it loads warehouses straight from the database
 * context and preselects a default one. It then fetches the count list from the stock count
 * service. Rendering switches between loading, empty and table states based on that data, and the
 * whole body sits inside a RequirePermission component given the code "Inventory.Adjust". Starting
 * a count goes through the service and, on success, navigates to the new count's detail route, the
 * same route a row click uses.
 */
using System.Globalization;
using RalteRel.Business.Inventory;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Data;
using RalteRel.UI.Components.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RalteRel.UI.Components.Pages.Inventory;

/// <summary>
/// List of stock counts with a dialog to start a NEW one.
/// Click any row to open its detail page for line entry.
/// </summary>
[Route("/inventory/stock-count")]
public class StockCounts : ComponentBase
{
    /// <summary>
    /// Used only in the catch block of StartAsync, to record unexpected failures.
    /// </summary>
    [Inject] private ILogger<StockCounts> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Queried directly, and only for the warehouse list; stock counts come through the service
    /// instead.
    /// </summary>
    [Inject] private RalteRelDbContext Db { get; set; } = default!;
    [Inject] private IStockCountService Counts { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, which happens before the awaits in OnInitializedAsync
    /// finish, shows the loading placeholder rather than the empty-state message.
    /// </summary>
    private bool _loading = true;
    private List<StockCountListItem> _rows = new();
    private List<Warehouse> _warehouses = new();
    private bool _newOpen;
    private bool _starting;
    /// <summary>
    /// Guid.Empty means no warehouse is chosen and matches the placeholder option's value; it is
    /// passed to the service as is, and the service's result decides whether it is accepted.
    /// </summary>
    private Guid _newWarehouseId;
    /// <summary>
    /// Null hides the alert in the dialog; StartAsync clears it before each attempt.
    /// </summary>
    private string? _newError;

    /// <summary>
    /// Sequence numbers are fixed per call site, not per loop iteration, because Blazor's diffing
    /// matches frames by them; new elements need unused numbers rather than a renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "الجرد — مدير إكس")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Inventory.Adjust");
        // Passing the page body as a fragment lets RequirePermission decide whether
        // BuildPageContent runs at all.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildPageContent);
        builder.CloseComponent();
    }

    private void BuildPageContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mx-page-header");
        builder.AddMarkupContent(9, "<h1 class=\"mx-page-title\">الجرد والتسوية</h1>\n        ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "mx-button-primary");
        // Only opens the dialog; _newWarehouseId and _newError keep whatever values they held when
        // it was last closed.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _newOpen = true; }));
        builder.AddMarkupContent(14, "+ جرد جديد");
        builder.CloseElement();
        builder.CloseElement();

        // Loading takes precedence, so the empty message appears only after LoadAsync has cleared
        // the flag and returned zero rows.
        if (_loading)
        {
            builder.AddMarkupContent(15, "<div class=\"mx-empty\">جاري التحميل…</div>");
        }
        else if (_rows.Count == 0)
        {
            builder.AddMarkupContent(16, "<div class=\"mx-card mx-empty\">لا توجد عمليات جرد بعد.</div>");
        }
        else
        {
            BuildTable(builder);
        }

        // Rendered after the list content in the same fragment, so the dialog overlays whichever
        // state is showing.
        if (_newOpen)
        {
            BuildNewDialog(builder);
        }
    }

    private void BuildTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "mx-card");
        builder.AddAttribute(19, "style", "padding:0; overflow:auto;");
        builder.OpenElement(20, "table");
        builder.AddAttribute(21, "class", "mx-table");
        builder.AddMarkupContent(22,
            "<thead><tr><th>رقم الجرد</th>\n                        <th>التاريخ</th>\n                        <th>المخزن</th>\n                        <th class=\"mx-num\">الأصناف</th>\n                        <th class=\"mx-num\">الفروقات</th>\n                        <th>الحالة</th></tr></thead>\n                ");
        builder.OpenElement(23, "tbody");
        foreach (var row in _rows)
        {
            builder.OpenElement(24, "tr");
            builder.AddAttribute(25, "class", "mx-table-row-clickable");
            // foreach gives each iteration a fresh row variable, so each lambda captures its own
            // row and a click opens that row's Id.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetail(row.Id)));

            builder.OpenElement(27, "td");
            builder.AddAttribute(28, "style", "font-family: var(--mx-font-mono); font-size: 13px;");
            builder.AddContent(29, row.CountNumber);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n                            ");

            builder.OpenElement(31, "td");
            // Converted to the local time zone of the process running the component; the invariant
            // culture keeps the digits and the pattern fixed whatever the current culture is.
            builder.AddContent(32, row.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n                            ");

            builder.OpenElement(34, "td");
            builder.AddContent(35, row.WarehouseName);
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n                            ");

            builder.OpenElement(37, "td");
            builder.AddAttribute(38, "class", "mx-num");
            builder.AddContent(39, row.LineCount);
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n                            ");

            builder.OpenElement(41, "td");
            builder.AddAttribute(42, "class", "mx-num");
            // A zero shows as a dash; any other count uses ToString with the current culture.
            builder.AddContent(43, row.Variances == 0 ? "—" : row.Variances.ToString());
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n                            ");

            builder.OpenElement(45, "td");
            // A status outside these three cases leaves the cell empty.
            switch (row.Status)
            {
                case StockCountStatus.Draft:
                    builder.AddMarkupContent(46, "<span class=\"mx-badge mx-badge-info\">مسودة</span>");
                    break;
                case StockCountStatus.Completed:
                    builder.AddMarkupContent(47, "<span class=\"mx-badge mx-badge-success\">مكتمل</span>");
                    break;
                case StockCountStatus.Cancelled:
                    builder.AddMarkupContent(48, "<span class=\"mx-badge mx-badge-warning\">ملغى</span>");
                    break;
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildNewDialog(RenderTreeBuilder builder)
    {
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "mx-overlay");
        // Clicking the backdrop closes the dialog.
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _newOpen = false; }));
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "mx-dialog");
        // Stops clicks inside the dialog box from bubbling to the overlay's handler, which would
        // otherwise close it.
        builder.AddEventStopPropagationAttribute(54, "onclick", true);
        builder.AddMarkupContent(55, "<h2 class=\"mx-dialog-title\">جرد جديد</h2>\n                ");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "mx-form-field");
        builder.AddAttribute(58, "style", "color: var(--mx-navy-950);");
        builder.AddMarkupContent(59, "<label>المخزن</label>\n                    ");
        builder.OpenElement(60, "select");
        // Locked while a start request is running, so the selection can't change mid-request.
        builder.AddAttribute(61, "disabled", _starting);
        builder.AddAttribute(62, "style",
            "background: white; color: var(--mx-navy-950);\n                                   border: 1px solid var(--mx-steel-300); padding: 10px 12px;\n                                   border-radius: var(--mx-radius-md);");
        // Two-way binding: the value is formatted from _newWarehouseId, onchange parses the chosen
        // option back into a Guid, and SetUpdatesAttributeName marks value as changed by the
        // browser so the renderer keeps it in sync.
        builder.AddAttribute(63, "value", BindConverter.FormatValue(_newWarehouseId, null));
        builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder<Guid>(this, value => _newWarehouseId = value, _newWarehouseId, null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(65, "option");
        // The placeholder carries Guid.Empty, the same value used when no warehouse is flagged as
        // default.
        builder.AddAttribute(66, "value", Guid.Empty);
        builder.AddMarkupContent(67, "— اختر —");
        builder.CloseElement();
        foreach (var warehouse in _warehouses)
        {
            builder.OpenElement(68, "option");
            builder.AddAttribute(69, "value", warehouse.Id);
            builder.AddContent(70, warehouse.NameAr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n                ");
        builder.AddMarkupContent(72,
            "<p style=\"margin:0; font-size: 13px; color: var(--mx-steel-700);\">\n                    يتم التقاط الكميات الحالية لكل المنتجات النشطة كمتوقَّع. أدخل الكميات الفعلية في الجرد ثم أكمل الإغلاق.\n                </p>");

        if (_newError != null)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "mx-auth-alert");
            builder.AddContent(75, _newError);
            builder.CloseElement();
        }

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "mx-dialog-actions");
        builder.OpenElement(78, "button");
        builder.AddAttribute(79, "type", "button");
        builder.AddAttribute(80, "class", "mx-button-secondary");
        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _newOpen = false; }));
        builder.AddAttribute(82, "disabled", _starting);
        builder.AddMarkupContent(83, "إلغاء");
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n                    ");
        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "type", "button");
        builder.AddAttribute(87, "class", "mx-button-primary");
        // Together with disabled below, this keeps a second click from starting another count
        // while the first request is pending.
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAsync));
        builder.AddAttribute(89, "disabled", _starting);
        builder.AddContent(90, _starting ? "جاري الإنشاء…" : "بدء الجرد");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Descending on the boolean puts default warehouses first, then the rest follow by NameAr.
        _warehouses = await Db.Warehouses.AsNoTracking()
            .OrderByDescending(w => w.IsDefault).ThenBy(w => w.NameAr).ToListAsync();
        // Preselects the first default warehouse; if none is flagged, Guid.Empty leaves the
        // placeholder selected.
        _newWarehouseId = _warehouses.FirstOrDefault(w => w.IsDefault)?.Id ?? Guid.Empty;
        // Warehouses are loaded before the count list, so the dialog's options are ready by the
        // time rows appear.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        // Replaces the list wholesale; the flag is cleared only after the service returns.
        _rows = await Counts.GetAllAsync();
        _loading = false;
    }

    /// <summary>
    /// The same detail route StartAsync uses for a newly created count.
    /// </summary>
    private void OpenDetail(Guid id) => Nav.NavigateTo($"/inventory/stock-count/{id}");

    private async Task StartAsync()
    {
        // The error is cleared and the busy flag set before the first await; Blazor re-renders at
        // that await, so the disabled controls and busy text show during the call.
        _newError = null;
        _starting = true;
        try
        {
            var result = await Counts.StartAsync(_newWarehouseId);
            if (!result.Success)
            {
                // Errors are joined with a middle dot, so two errors "A" and "B" become "A · B";
                // the dialog stays open so the user can retry.
                _newError = string.Join(" · ", result.Errors);
                return;
            }
            // Closed before navigating, so the flag is not left set if this component instance
            // renders again.
            _newOpen = false;
            Nav.NavigateTo($"/inventory/stock-count/{result.Value}");
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged and shown as a generic message, and the dialog
            // stays open.
            Logger.LogError(ex, "Starting stock count failed.");
            _newError = "حدث خطأ أثناء إنشاء الجرد.";
        }
        finally
        {
            // Runs on every path, including the early return after a failed result, so the
            // controls are always re-enabled.
            _starting = false;
        }
    }
}
