/*
 * Renders the page for a single stock count, which is loaded by its route Id. Counted quantities
 * and notes can be edited only while the count is Draft, and each line is saved to
 * IStockCountService when its input loses focus. The render tree is built by hand: BuildRenderTree
 * wraps RenderPage in a permission gate, and RenderPage then draws a header, a summary card, an
 * optional message and one table row per entry in _lines. LoadAsync fills _count and rebuilds
 * _lines, the mutable per-row state that SetCount and SetNote change on every keystroke.
 * CompleteAsync first saves every line, then closes the count and reloads; CancelAsync cancels the
 * count and returns to the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Inventory;
using RalteRel.UI.Components.Authorization; // RequirePermission
using RalteRel.Core.Entities.Inventory;
using StockCountDetailDto = RalteRel.Business.Inventory.StockCountDetail;

namespace RalteRel.UI.Components.Pages.Inventory;

/// <summary>
/// تفاصيل الجرد — view + saving individual counts.
///
/// Counted quantities and notes are editable only while the count is Draft;
/// otherwise they are shown read-only.
/// </summary>
[Route("/inventory/stock-count/{Id:guid}")]
public class StockCountDetail : ComponentBase
{
    /// <summary>
    /// Supplied by the route constraint, so it is always a well-formed Guid. A Guid that matches no
    /// count makes GetByIdAsync return null, and the not-found card is shown.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    [Inject] private ILogger<StockCountDetail> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IStockCountService Counts { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the loading
    /// placeholder rather than the not-found card.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set while Complete or Cancel is in flight; it disables both action buttons and changes the
    /// Complete label.
    /// </summary>
    private bool _busy;
    private StockCountDetailDto? _count;
    /// <summary>
    /// Holds one entry per line of _count, in server order; row indexes passed to SetCount, SetNote
    /// and SaveLine index into this list.
    /// </summary>
    private List<LineState> _lines = new();
    /// <summary>
    /// When non-null, shown as a card above the table; _messageOk selects success or error styling.
    /// </summary>
    private string? _message;
    private bool _messageOk;

    /// <summary>
    /// A success message gets a green tint layered over the mx-error-card class; an error message
    /// keeps that class's own look and only gains a top margin.
    /// </summary>
    private string MessageStyle => _messageOk
        ? "margin-top: 16px; background: rgba(45,122,74,0.15); border-color: rgba(45,122,74,0.4); color: #B8E6C8;"
        : "margin-top: 16px;";

    /// <summary>
    /// The page title falls back to a fixed label until _count is loaded. The page body is rendered
    /// only through RequirePermission with the code Inventory.Adjust, which receives RenderPage as
    /// its child content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _count?.CountNumber ?? "الجرد");
            title.AddMarkupContent(3, " — مدير إكس");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");
        builder.OpenComponent<RequirePermission>(5);
        builder.AddComponentParameter(6, "Code", "Inventory.Adjust");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    /// <summary>
    /// The checks run in order. While _loading is true only the placeholder appears, and a null
    /// _count after loading shows the not-found card. Past these checks the count is non-null for
    /// every helper.
    /// </summary>
    private void RenderPage(RenderTreeBuilder builder)
    {
        if (_loading)
        {
            builder.AddMarkupContent(8, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }
        if (_count is null)
        {
            builder.AddMarkupContent(9, "<div class=\"mx-error-card\">الجرد غير موجود.</div>");
            return;
        }

        var count = _count;
        RenderHeader(builder, count);
        RenderSummary(builder, count);

        // Set by CompleteAsync and CancelAsync; it persists across re-renders until the next
        // Complete clears it.
        if (_message is not null)
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "mx-error-card");
            builder.AddAttribute(74, "style", MessageStyle);
            builder.AddContent(75, _message);
            builder.CloseElement();
        }

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "mx-card");
        builder.AddAttribute(78, "style", "padding:0; overflow:auto;");
        builder.OpenElement(79, "table");
        builder.AddAttribute(80, "class", "mx-table");
        builder.AddMarkupContent(81,
            "<thead><tr><th>المنتج</th>\n" +
            "                        <th>الكود</th>\n" +
            "                        <th class=\"mx-num\">المتوقّع</th>\n" +
            "                        <th class=\"mx-num\">المعدود</th>\n" +
            "                        <th class=\"mx-num\">الفرق</th>\n" +
            "                        <th>ملاحظات</th></tr></thead>\n                ");
        builder.OpenElement(82, "tbody");
        // Every row reuses the same sequence numbers inside RenderLine, because the sequence
        // identifies the code position and not the row.
        for (var i = 0; i < _lines.Count; i++)
            RenderLine(builder, count, i);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the count number, warehouse and start time. The Cancel and Complete buttons appear
    /// only for a Draft count, and Back is always rendered.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, StockCountDetailDto count)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mx-page-header");

        builder.OpenElement(12, "div");
        builder.OpenElement(13, "h1");
        builder.AddAttribute(14, "class", "mx-page-title");
        builder.AddContent(15, count.CountNumber);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n                ");
        builder.OpenElement(17, "p");
        builder.AddAttribute(18, "style", "color: var(--mx-steel-300); margin: 6px 0 0 0; font-size: 13px;");
        builder.AddContent(19, count.WarehouseName);
        builder.AddMarkupContent(20, "\n                    · بدأ ");
        // ToLocalTime converts using the time zone of the machine running this code. The invariant
        // format gives, for example, 2024-03-05 14:30.
        builder.AddContent(21, count.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(22, "\n            ");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "style", "display:flex; gap: 8px;");
        if (count.Status == StockCountStatus.Draft)
        {
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "mx-button-secondary");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
            builder.AddAttribute(29, "disabled", _busy);
            builder.AddMarkupContent(30, "إلغاء الجرد");
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n                    ");
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "mx-button-primary");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CompleteAsync));
            builder.AddAttribute(36, "disabled", _busy);
            // The label switches while _busy is true. This is visible because the event callback
            // re-renders when the handler first awaits.
            builder.AddContent(37, _busy ? "جاري الإغلاق…" : "إغلاق الجرد");
            builder.CloseElement();
        }
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "class", "mx-button-secondary");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(42, "رجوع");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// All three figures are computed from _lines on each render, so they update live as counts are
    /// typed, even before they are saved.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder, StockCountDetailDto count)
    {
        const string labelStyle = "color: var(--mx-steel-400); font-size: 12px;";

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "mx-card");
        builder.AddAttribute(45, "style", "margin-bottom: 16px;");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(160px, 1fr)); gap: 16px;");

        builder.OpenElement(48, "div");
        builder.AddMarkupContent(49, $"<div style=\"{labelStyle}\">الحالة</div>\n                    ");
        builder.OpenElement(50, "div");
        // Only the three known statuses get a badge; any other value leaves the inner div empty.
        switch (count.Status)
        {
            case StockCountStatus.Draft:
                builder.AddMarkupContent(51, "<span class=\"mx-badge mx-badge-info\">مسودة</span>");
                break;
            case StockCountStatus.Completed:
                builder.AddMarkupContent(52, "<span class=\"mx-badge mx-badge-success\">مكتمل</span>");
                break;
            case StockCountStatus.Cancelled:
                builder.AddMarkupContent(53, "<span class=\"mx-badge mx-badge-warning\">ملغى</span>");
                break;
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(54, "\n                ");
        builder.OpenElement(55, "div");
        builder.AddMarkupContent(56, $"<div style=\"{labelStyle}\">عدد الأصناف</div>\n                    ");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "style", "font-family: var(--mx-font-num); font-size: 18px;");
        builder.AddContent(59, _lines.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(60, "\n                ");
        builder.OpenElement(61, "div");
        builder.AddMarkupContent(62, $"<div style=\"{labelStyle}\">المُدخل</div>\n                    ");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "style", "font-family: var(--mx-font-num); font-size: 18px;");
        // A line counts as entered whenever its typed text parsed to a number, including zero.
        builder.AddContent(65, _lines.Count(l => l.Counted.HasValue));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(66, "\n                ");
        builder.OpenElement(67, "div");
        builder.AddMarkupContent(68, $"<div style=\"{labelStyle}\">الفروقات</div>\n                    ");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "style", "font-family: var(--mx-font-num); font-size: 18px; color: var(--mx-warning);");
        // Uncounted lines are never discrepancies. For example, expected 10 and counted 10 is not
        // counted, while counted 9.5 is.
        builder.AddContent(71, _lines.Count(l => l.Counted.HasValue && l.Counted.Value != l.Expected));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one table row. Editable inputs are drawn only for a Draft count; otherwise the
    /// values appear as read-only text.
    /// </summary>
    private void RenderLine(RenderTreeBuilder builder, StockCountDetailDto count, int idx)
    {
        var line = _lines[idx];
        var editable = count.Status == StockCountStatus.Draft;
        // When Counted is null, diff becomes -Expected, but that value is never shown because the
        // null case is handled separately below.
        var diff = line.Counted.GetValueOrDefault() - line.Expected;
        // The colour scale: no count is muted, zero difference is neutral, a surplus is success
        // and a shortfall is danger. For example, expected 10 with counted 12.5 gives +2.5 in
        // green, and counted 7 gives -3 in red.
        var diffColor = !line.Counted.HasValue ? "var(--mx-steel-500)"
            : diff == 0 ? "var(--mx-steel-300)"
            : diff > 0 ? "var(--mx-success)"
            : "var(--mx-danger)";

        builder.OpenElement(83, "tr");

        builder.OpenElement(84, "td");
        builder.AddContent(85, line.ProductName);
        builder.CloseElement();

        builder.AddMarkupContent(86, "\n                            ");
        builder.OpenElement(87, "td");
        builder.AddAttribute(88, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
        builder.AddContent(89, line.ProductCode);
        builder.CloseElement();

        builder.AddMarkupContent(90, "\n                            ");
        builder.OpenElement(91, "td");
        builder.AddAttribute(92, "class", "mx-num");
        builder.AddAttribute(93, "style", "font-family: var(--mx-font-num);");
        // The format 0.### prints up to three decimals with a dot, so 4 becomes 4, 2.50 becomes
        // 2.5 and 1.23456 rounds to 1.235.
        builder.AddContent(94, line.Expected.ToString("0.###", CultureInfo.InvariantCulture));
        builder.CloseElement();

        builder.AddMarkupContent(95, "\n                            ");
        builder.OpenElement(96, "td");
        builder.AddAttribute(97, "class", "mx-num");
        if (editable)
        {
            builder.OpenElement(98, "input");
            builder.AddAttribute(99, "type", "number");
            builder.AddAttribute(100, "min", "0");
            builder.AddAttribute(101, "step", "0.001");
            // Bound to the raw text rather than Counted, so partial input such as 1. is not
            // rewritten to 1 on each re-render.
            builder.AddAttribute(102, "value", line.CountedRaw);
            // The lambda captures this call's idx parameter, so each row's handler targets its own
            // entry in _lines.
            builder.AddAttribute(103, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetCount(idx, e.Value?.ToString())));
            // Blur both saves the count and the note for the row, so leaving either input persists
            // the pair.
            builder.AddAttribute(104, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => SaveLine(idx)));
            builder.AddAttribute(105, "style", "width: 110px; text-align:end; font-family: var(--mx-font-num);\n                                                  background: var(--mx-navy-900); color: var(--mx-paper);\n                                                  border: 1px solid var(--mx-navy-700); border-radius: 4px; padding: 6px;");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(106, "span");
            builder.AddAttribute(107, "style", "font-family: var(--mx-font-num);");
            // When no count was entered, a dash is shown instead of a number.
            builder.AddContent(108, line.Counted?.ToString("0.###", CultureInfo.InvariantCulture) ?? "—");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(109, "\n                            ");
        builder.OpenElement(110, "td");
        builder.AddAttribute(111, "class", "mx-num");
        builder.AddAttribute(112, "style", "font-family: var(--mx-font-num); color: " + diffColor + ";");
        // The difference is hidden behind a dash until a count exists, which matches the muted
        // colour chosen above.
        builder.AddContent(113, line.Counted.HasValue ? diff.ToString("0.###", CultureInfo.InvariantCulture) : "—");
        builder.CloseElement();

        builder.AddMarkupContent(114, "\n                            ");
        builder.OpenElement(115, "td");
        if (editable)
        {
            builder.OpenElement(116, "input");
            builder.AddAttribute(117, "type", "text");
            builder.AddAttribute(118, "maxlength", "500");
            // The maxlength of 500 is enforced only by the browser input; SetNote stores whatever
            // text arrives.
            builder.AddAttribute(119, "value", line.Notes);
            builder.AddAttribute(120, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetNote(idx, e.Value?.ToString())));
            builder.AddAttribute(121, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => SaveLine(idx)));
            builder.AddAttribute(122, "style", "width: 100%; background: var(--mx-navy-900);\n                                                  color: var(--mx-paper); border: 1px solid var(--mx-navy-700);\n                                                  border-radius: 4px; padding: 6px;");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(123, "span");
            builder.AddAttribute(124, "style", "color: var(--mx-steel-400);");
            builder.AddContent(125, line.Notes);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Used both on first load and after a successful Complete. A null result leaves _lines
    /// unchanged, and RenderPage then shows the not-found card.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _count = await Counts.GetByIdAsync(Id);
        if (_count is not null)
        {
            // Rebuilds every row from the server data, discarding any unsaved typed text.
            // CountedRaw is seeded with the same 0.### formatting used for display.
            _lines = _count.Lines.Select(l => new LineState
            {
                LineId = l.LineId,
                ProductId = l.ProductId,
                ProductCode = l.ProductCode,
                ProductName = l.ProductName,
                Expected = l.ExpectedQuantity,
                Counted = l.CountedQuantity,
                CountedRaw = l.CountedQuantity?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
                Notes = l.Notes ?? string.Empty,
            }).ToList();
        }
        _loading = false;
    }

    /// <summary>
    /// Runs on every keystroke. Text that fails to parse, including an empty string, sets Counted
    /// to null while CountedRaw still keeps the text as typed.
    /// </summary>
    private void SetCount(int idx, string? raw)
    {
        var l = _lines[idx];
        l.CountedRaw = raw ?? string.Empty;
        // NumberStyles.Any with the invariant culture accepts forms such as "1,000" (parsed as
        // 1000) and "1e3", and uses a dot as the decimal separator.
        l.Counted = decimal.TryParse(raw,
            NumberStyles.Any,
            CultureInfo.InvariantCulture, out var v) ? v : null;
    }
    /// <summary>
    /// A null value from the event is stored as an empty string, so Notes is never null.
    /// </summary>
    private void SetNote(int idx, string? raw) => _lines[idx].Notes = raw ?? string.Empty;

    /// <summary>
    /// Sends the row's current Counted, which may be null, and its Notes for the line's LineId
    /// under this count's Id.
    /// </summary>
    private async Task SaveLine(int idx)
    {
        var l = _lines[idx];
        await Counts.SaveLineAsync(Id, l.LineId, l.Counted, l.Notes);
    }

    /// <summary>
    /// Clears any previous message and marks the page busy, so the buttons are disabled until the
    /// finally block runs.
    /// </summary>
    private async Task CompleteAsync()
    {
        _busy = true; _message = null;
        try
        {
            // Persist every line first so adjustments are based on what the
            // user sees.
            foreach (var l in _lines)
                await Counts.SaveLineAsync(Id, l.LineId, l.Counted, l.Notes);

            // The result's Success flag decides which message is shown; on failure, its Errors are
            // joined with a middle dot.
            var r = await Counts.CompleteAsync(Id);
            if (r.Success)
            {
                _messageOk = true;
                _message = "تم إغلاق الجرد وتسجيل التسويات.";
                // Reloading refreshes the status. Once the count is no longer Draft, the inputs
                // and action buttons disappear.
                await LoadAsync();
            }
            else
            {
                _messageOk = false;
                _message = string.Join(" · ", r.Errors);
            }
        }
        catch (Exception ex)
        {
            // Any exception, whether from a line save or the Complete call, ends up here. The user
            // sees a generic message and the detail goes only to the log.
            Logger.LogError(ex, "Complete stock count failed.");
            _messageOk = false;
            _message = "حدث خطأ أثناء الإغلاق.";
        }
        finally
        {
            // Runs on success, failure and exception alike, so the buttons never stay disabled.
            _busy = false;
        }
    }

    /// <summary>
    /// Unlike CompleteAsync, this neither clears _message first nor catches exceptions; any failure
    /// in CancelAsync propagates after _busy is reset.
    /// </summary>
    private async Task CancelAsync()
    {
        _busy = true;
        try
        {
            var r = await Counts.CancelAsync(Id);
            // On success the page leaves for the list, so no message is set.
            if (r.Success) Nav.NavigateTo("/inventory/stock-count");
            else { _messageOk = false; _message = string.Join(" · ", r.Errors); }
        }
        finally
        {
            _busy = false;
        }
    }

    private void GoBack() => Nav.NavigateTo("/inventory/stock-count");

    /// <summary>
    /// Per-row view model copied from the loaded DTO. Counted holds the parsed value used for
    /// totals and saving, while CountedRaw holds the exact text shown in the input.
    /// </summary>
    private sealed class LineState
    {
        public Guid LineId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public decimal Expected { get; set; }
        /// <summary>
        /// Null means no count was entered or the text did not parse; it is sent to SaveLineAsync
        /// as null.
        /// </summary>
        public decimal? Counted { get; set; }
        /// <summary>The exact text the user typed, kept until commit.</summary>
        public string CountedRaw { get; set; } = "";
        public string Notes { get; set; } = "";
    }
}
