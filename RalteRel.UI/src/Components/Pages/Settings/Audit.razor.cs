/*
 * Shows a paged, filterable list of audit log entries, with a dialog for the full details of a
 * single entry, building its render tree by hand. OnInitializedAsync and every filter or pager
 * event call ReloadAsync. ReloadAsync turns the filter fields and _page into an AuditSearchQuery,
 * then stores the returned page in _rows and the overall count in _total. BuildRenderTree reads
 * that shared state to pick the loading text, the empty message or the table. OpenDetail loads one
 * entry into _detail, and the dialog stays on screen until a close handler sets _detail back to
 * null.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RalteRel.Business.Audit;
using RalteRel.Shared.Enums;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Settings;

[Route("/settings/audit")]
public class Audit : ComponentBase
{
    /// <summary>
    /// Only two calls are used: SearchAsync for the list and GetByIdAsync for the detail dialog.
    /// </summary>
    [Inject] private IAuditLogService AuditSvc { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows the loading text instead of an empty-result message
    /// before the first query returns.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds only the rows of the current page. ReloadAsync replaces it together with _total.
    /// </summary>
    private List<AuditLogRow> _rows = new();
    /// <summary>
    /// One-based page index. It goes into the query unchanged and is kept between 1 and TotalPages
    /// by the pager handlers.
    /// </summary>
    private int _page = 1;
    private const int PageSize = 50;
    /// <summary>
    /// Count of all matching entries across pages, as reported by the service. Only TotalPages and
    /// the table header read it.
    /// </summary>
    private int _total;

    /// <summary>
    /// Blank text in _search, _actionFilter or _entityName, and a null date, all mean "no filter".
    /// ReloadAsync maps them to null in the query.
    /// </summary>
    private string _search = string.Empty;
    private string _actionFilter = string.Empty;
    private string _entityName = string.Empty;
    private DateOnly? _fromDate;
    private DateOnly? _toDate;

    /// <summary>
    /// When not null, BuildPageContent draws the detail dialog over the page.
    /// </summary>
    private AuditLogDetail? _detail;

    /// <summary>
    /// Shared by the old-value and new-value blocks. pre-wrap wraps long JSON lines, and max-height
    /// with overflow gives each block its own scrollbar.
    /// </summary>
    private const string JsonPreStyle = "font-family: var(--mx-font-mono); font-size: 11px;\n                                    background: var(--mx-paper); padding: 8px; border-radius: 4px;\n                                    overflow:auto; max-height: 320px; white-space: pre-wrap;";

    /// <summary>
    /// Rounds up and never drops below 1, so the header and pager read "1 / 1" even with no
    /// results. For example, _total 0 gives Ceiling(0) = 0, raised to 1; _total 101 gives 101 / 50
    /// = 2.02, which rounds up to 3.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));

    /// <summary>
    /// The sequence numbers are fixed per source position, which the renderer's diff depends on.
    /// Keep them unique and constant when editing, and don't compute them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "سجل العمليات — مدير إكس")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        // The whole page body goes to RequirePermission as its ChildContent, together with the
        // permission code. Nothing in this class checks the permission itself.
        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Users.Manage");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildPageContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// The filters are drawn in every state, so they stay usable while loading and when nothing
    /// matches. The dialog is added last so it comes after the list in the markup.
    /// </summary>
    private void BuildPageContent(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(7, "<div class=\"mx-page-header\"><div><h1 class=\"mx-page-title\">سجل العمليات</h1>\n            <p style=\"color: var(--mx-steel-300); margin: 6px 0 0 0; font-size: 13px;\">\n                كل تعديل في النظام مسجَّل هنا — مَن، متى، وعلى أي كيان.\n            </p></div></div>\n\n    ");

        BuildFilters(builder);

        // Loading is checked first, so stale rows are not shown while a reload is in progress.
        if (_loading)
        {
            builder.AddMarkupContent(63, "<div class=\"mx-empty\">جاري التحميل…</div>");
        }
        else if (_rows.Count == 0)
        {
            builder.AddMarkupContent(64, "<div class=\"mx-empty\">لا توجد عمليات مطابقة.</div>");
        }
        else
        {
            BuildTable(builder);
        }

        if (_detail is not null)
        {
            BuildDetailDialog(builder, _detail);
        }
    }

    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "mx-card");
        builder.AddAttribute(10, "style", "margin-bottom: 16px;");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(180px, 1fr)); gap: 12px;");

        // Free-text search
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "type", "search");
        builder.AddAttribute(15, "class", "mx-search");
        builder.AddAttribute(16, "placeholder", "بحث في القيم…");
        // Text is copied into _search on every keystroke by oninput, but the query only runs on
        // onchange, so typing alone never triggers a search. Every filter goes back to page 1, as
        // the total can shrink.
        builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async () => { _page = 1; await ReloadAsync(); }));
        // Together with the oninput binder and SetUpdatesAttributeName below, this does what
        // @bind-value:event="oninput" does in Razor. The browser's text and _search stay in step
        // without each keystroke being re-rendered as a stale value.
        builder.AddAttribute(18, "value", BindConverter.FormatValue(_search));
        builder.AddAttribute(19, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n            ");

        // Action filter
        builder.OpenElement(21, "select");
        builder.AddAttribute(22, "style", "background: white; color: var(--mx-navy-950);\n                           border: 1px solid var(--mx-steel-300); padding: 10px;\n                           border-radius: var(--mx-radius-md);");
        builder.AddAttribute(23, "value", BindConverter.FormatValue(_actionFilter));
        // Unlike the text inputs, the select has no oninput step. Its binder assigns the chosen
        // option value, resets to page 1 and reloads all in one handler.
        builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, new Func<string, Task>(async value =>
        {
            _actionFilter = value;
            _page = 1;
            await ReloadAsync();
        }), _actionFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(25, "option");
        // An empty value stands for "all actions". Enum.TryParse fails on the empty string, so
        // ReloadAsync sends a null Action.
        builder.AddAttribute(26, "value");
        builder.AddMarkupContent(27, "كل العمليات");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n                ");
        builder.OpenElement(29, "option");
        // The enum value is written as its name. ReloadAsync reads that name back into
        // AuditActionType with Enum.TryParse.
        builder.AddAttribute(30, "value", AuditActionType.Create);
        builder.AddMarkupContent(31, "إنشاء");
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n                ");
        builder.OpenElement(33, "option");
        builder.AddAttribute(34, "value", AuditActionType.Update);
        builder.AddMarkupContent(35, "تعديل");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n                ");
        builder.OpenElement(37, "option");
        builder.AddAttribute(38, "value", AuditActionType.Delete);
        builder.AddMarkupContent(39, "حذف");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n            ");

        // Entity name
        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "type", "text");
        builder.AddAttribute(43, "class", "mx-search");
        builder.AddAttribute(44, "placeholder", "نوع الكيان (Product, SaleInvoice…)");
        // Same pattern as the search box: oninput below copies the text, and only a committed
        // change resets the page and queries.
        builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async () => { _page = 1; await ReloadAsync(); }));
        builder.AddAttribute(46, "dir", "ltr");
        builder.AddAttribute(47, "value", BindConverter.FormatValue(_entityName));
        builder.AddAttribute(48, "oninput", EventCallback.Factory.CreateBinder(this, value => _entityName = value, _entityName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n            ");

        // Date range
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "type", "date");
        builder.AddAttribute(52, "class", "mx-auth-input");
        builder.AddAttribute(53, "dir", "ltr");
        // A date input accepts only yyyy-MM-dd, so the date is formatted with the invariant
        // culture. A null bound renders as an empty input.
        builder.AddAttribute(54, "value", _fromDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        // There is no binder here. OnFromChanged parses the raw string and decides whether
        // anything changes.
        builder.AddAttribute(55, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFromChanged));
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n            ");
        builder.OpenElement(57, "input");
        builder.AddAttribute(58, "type", "date");
        builder.AddAttribute(59, "class", "mx-auth-input");
        builder.AddAttribute(60, "dir", "ltr");
        builder.AddAttribute(61, "value", _toDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        // The upper bound works like the lower bound but goes through OnToChanged. Nothing here
        // checks that the from date is not after the to date.
        builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToChanged));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "mx-card");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "style", "font-size: 12px; color: var(--mx-steel-500); margin-bottom: 8px;");
        // The header shows the total across all pages, not _rows.Count, alongside the current page
        // and TotalPages.
        builder.AddContent(69, _total);
        builder.AddMarkupContent(70, " عملية — صفحة ");
        builder.AddContent(71, _page);
        builder.AddMarkupContent(72, " من ");
        builder.AddContent(73, TotalPages);
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n            ");

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "style", "overflow:auto;");
        builder.OpenElement(77, "table");
        builder.AddAttribute(78, "class", "mx-table");
        builder.AddMarkupContent(79, "<thead><tr><th>التاريخ</th>\n                            <th>المستخدم</th>\n                            <th>العملية</th>\n                            <th>الكيان</th>\n                            <th>المعرف</th>\n                            <th>تفاصيل</th></tr></thead>\n                    ");
        builder.OpenElement(80, "tbody");
        // Every row reuses sequence numbers 81 to 108. Rows have no key, so the renderer matches
        // them by position between renders.
        foreach (var r in _rows)
        {
            builder.OpenElement(81, "tr");

            builder.OpenElement(82, "td");
            // Converted from the stored value to the local time zone of the process running the
            // component, then formatted with the invariant culture so the digits do not depend on
            // the current culture.
            builder.AddContent(83, r.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n                                ");

            builder.OpenElement(85, "td");
            builder.AddContent(86, r.Username ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(87, "\n                                ");

            builder.OpenElement(88, "td");
            builder.OpenElement(89, "span");
            // Both colours come from ActionBg and ActionColor, so a new action type only needs new
            // cases there to get its own badge look.
            builder.AddAttribute(90, "style", "font-size: 11px; padding: 2px 8px; border-radius: 4px;\n                                                 background: " + ActionBg(r.Action) + "; color: " + ActionColor(r.Action) + ";");
            builder.AddContent(91, ActionLabel(r.Action));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(92, "\n                                ");

            builder.OpenElement(93, "td");
            builder.AddAttribute(94, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
            builder.AddContent(95, r.EntityName);
            builder.CloseElement();
            builder.AddMarkupContent(96, "\n                                ");

            builder.OpenElement(97, "td");
            builder.AddAttribute(98, "style", "font-family: var(--mx-font-mono); font-size: 11px; color: var(--mx-steel-500);");
            // Only the first eight characters of the id's text form are shown, followed by an
            // ellipsis.
            builder.AddContent(99, r.EntityId.ToString().Substring(0, 8));
            builder.AddMarkupContent(100, "…\n                                ");
            builder.CloseElement();
            builder.AddMarkupContent(101, "\n                                ");

            builder.OpenElement(102, "td");
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "type", "button");
            builder.AddAttribute(105, "class", "mx-button-secondary");
            builder.AddAttribute(106, "style", "padding: 4px 10px; font-size: 12px;");
            // The lambda captures the row variable of this iteration, so each button opens its own
            // entry by Id.
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetail(r.Id)));
            builder.AddMarkupContent(108, "عرض");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n\n            ");

        // Pager
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "style", "display:flex; gap: 8px; justify-content: center; margin-top: 12px;");
        builder.OpenElement(112, "button");
        builder.AddAttribute(113, "type", "button");
        builder.AddAttribute(114, "class", "mx-button-secondary");
        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
        // The pager buttons are disabled at the ends, and PrevPage and NextPage repeat the same
        // bounds check.
        builder.AddAttribute(116, "disabled", _page == 1);
        builder.AddMarkupContent(117, "«");
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n                ");
        builder.OpenElement(119, "span");
        builder.AddAttribute(120, "style", "padding: 8px;");
        builder.AddContent(121, _page);
        builder.AddContent(122, " / ");
        builder.AddContent(123, TotalPages);
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n                ");
        builder.OpenElement(125, "button");
        builder.AddAttribute(126, "type", "button");
        builder.AddAttribute(127, "class", "mx-button-secondary");
        builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
        builder.AddAttribute(129, "disabled", _page >= TotalPages);
        builder.AddMarkupContent(130, "»");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the entry loaded by OpenDetail: four header fields, then old and new values side by
    /// side as formatted JSON.
    /// </summary>
    private void BuildDetailDialog(RenderTreeBuilder builder, AuditLogDetail detail)
    {
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "mx-overlay");
        // Clicking the dimmed backdrop closes the dialog by clearing _detail. The event callback
        // re-renders afterwards, so the dialog disappears.
        builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _detail = null; }));

        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "mx-dialog");
        builder.AddAttribute(136, "style", "max-width: 880px; color: var(--mx-navy-950);");
        // Stops clicks inside the dialog from reaching the backdrop handler, so they do not close
        // it.
        builder.AddEventStopPropagationAttribute(137, "onclick", true);
        builder.AddMarkupContent(138, "<h2 class=\"mx-dialog-title\">تفاصيل العملية</h2>\n\n                ");

        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(180px, 1fr)); gap: 12px; font-size: 13px;");

        builder.OpenElement(141, "div");
        builder.AddMarkupContent(142, "<div style=\"color: var(--mx-steel-600); font-size: 11px;\">التاريخ</div>\n                        ");
        builder.OpenElement(143, "div");
        builder.AddContent(144, detail.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(145, "\n                    ");

        builder.OpenElement(146, "div");
        builder.AddMarkupContent(147, "<div style=\"color: var(--mx-steel-600); font-size: 11px;\">المستخدم</div>\n                        ");
        builder.OpenElement(148, "div");
        builder.AddContent(149, detail.Username ?? "—");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(150, "\n                    ");

        builder.OpenElement(151, "div");
        builder.AddMarkupContent(152, "<div style=\"color: var(--mx-steel-600); font-size: 11px;\">العملية</div>\n                        ");
        builder.OpenElement(153, "div");
        builder.AddContent(154, ActionLabel(detail.Action));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n                    ");

        builder.OpenElement(156, "div");
        builder.AddMarkupContent(157, "<div style=\"color: var(--mx-steel-600); font-size: 11px;\">الكيان</div>\n                        ");
        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "style", "font-family: var(--mx-font-mono);");
        builder.AddContent(160, detail.EntityName);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(161, "\n\n                ");

        // Old / new values side by side
        builder.OpenElement(162, "div");
        builder.AddAttribute(163, "style", "display:grid; grid-template-columns: 1fr 1fr; gap: 12px; margin-top: 16px;");
        builder.OpenElement(164, "div");
        builder.AddMarkupContent(165, "<h3 style=\"font-size: 13px; color: var(--mx-steel-700);\">القيم القديمة</h3>\n                        ");
        builder.OpenElement(166, "pre");
        builder.AddAttribute(167, "style", JsonPreStyle);
        // Missing values show a dash and text that is not JSON is shown as it is (see FormatJson),
        // so an entry with only new values still renders.
        builder.AddContent(168, FormatJson(detail.OldValuesJson));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(169, "\n                    ");
        builder.OpenElement(170, "div");
        builder.AddMarkupContent(171, "<h3 style=\"font-size: 13px; color: var(--mx-steel-700);\">القيم الجديدة</h3>\n                        ");
        builder.OpenElement(172, "pre");
        builder.AddAttribute(173, "style", JsonPreStyle);
        builder.AddContent(174, FormatJson(detail.NewValuesJson));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(175, "\n\n                ");

        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "mx-dialog-actions");
        builder.OpenElement(178, "button");
        builder.AddAttribute(179, "type", "button");
        builder.AddAttribute(180, "class", "mx-button-secondary");
        // Does the same as the backdrop click. Both close paths only clear _detail, with no
        // reload.
        builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _detail = null; }));
        builder.AddMarkupContent(182, "إغلاق");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs the first query with the default state: page 1 and no filters.
    /// </summary>
    protected override async Task OnInitializedAsync() => await ReloadAsync();

    /// <summary>
    /// Every reload sends all current filters together with _page, so callers only change the
    /// fields they need and then call this.
    /// </summary>
    private async Task ReloadAsync()
    {
        _loading = true;
        // An empty or unknown value leaves the action filter null. For example, "Update" parses to
        // AuditActionType.Update, while "" gives null.
        AuditActionType? act = Enum.TryParse<AuditActionType>(_actionFilter, out var parsed) ? parsed : null;
        // Text filters are trimmed, and whitespace-only text counts as no filter. Dates are passed
        // as they are, with null meaning open-ended.
        var query = new AuditSearchQuery(
            Action: act,
            EntityName: string.IsNullOrWhiteSpace(_entityName) ? null : _entityName.Trim(),
            FromDate: _fromDate,
            ToDate: _toDate,
            SearchText: string.IsNullOrWhiteSpace(_search) ? null : _search.Trim(),
            Page: _page,
            PageSize: PageSize);

        var result = await AuditSvc.SearchAsync(query);
        // The items are materialised into a list, so BuildTable can count and enumerate them on
        // every render without touching the result again.
        _rows = result.Items.ToList();
        _total = result.TotalCount;
        _loading = false;
        // Requests a render once the new rows and count are in place, because ReloadAsync is also
        // called from OnInitializedAsync and not only from event handlers.
        StateHasChanged();
    }

    /// <summary>
    /// Only a value that parses as yyyy-MM-dd is taken. Clearing the date input sends an empty
    /// string, which removes that bound. Either way paging resets to 1 before reloading because the
    /// total can change.
    /// </summary>
    private async Task OnFromChanged(ChangeEventArgs e)
    {
        if (e.Value is string s && DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        { _fromDate = d; _page = 1; await ReloadAsync(); }
        else if (e.Value is "")
        { _fromDate = null; _page = 1; await ReloadAsync(); }
    }

    /// <summary>
    /// Upper-bound counterpart of OnFromChanged. A non-empty value that fails to parse changes
    /// nothing: the old bound and page stay and no query runs.
    /// </summary>
    private async Task OnToChanged(ChangeEventArgs e)
    {
        if (e.Value is string s && DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        { _toDate = d; _page = 1; await ReloadAsync(); }
        else if (e.Value is "")
        { _toDate = null; _page = 1; await ReloadAsync(); }
    }

    /// <summary>
    /// Both handlers are bounded by 1 and TotalPages, so a stale click cannot move the page out of
    /// range.
    /// </summary>
    private async Task PrevPage() { if (_page > 1) { _page--; await ReloadAsync(); } }
    private async Task NextPage() { if (_page < TotalPages) { _page++; await ReloadAsync(); } }

    /// <summary>
    /// No explicit render is needed, because the click's event callback re-renders when this task
    /// finishes. If the service returns null, _detail stays null and no dialog opens.
    /// </summary>
    private async Task OpenDetail(Guid id)
    {
        _detail = await AuditSvc.GetByIdAsync(id);
    }

    /// <summary>
    /// Uses the same labels as the action select. An unlisted action falls back to its enum name,
    /// so nothing is left blank.
    /// </summary>
    private static string ActionLabel(AuditActionType a) => a switch
    {
        AuditActionType.Create => "إنشاء",
        AuditActionType.Update => "تعديل",
        AuditActionType.Delete => "حذف",
        _ => a.ToString(),
    };

    /// <summary>
    /// Text colour for each action badge. Any other action gets the neutral steel colour.
    /// </summary>
    private static string ActionColor(AuditActionType a) => a switch
    {
        AuditActionType.Create => "var(--mx-success)",
        AuditActionType.Update => "var(--mx-warning)",
        AuditActionType.Delete => "var(--mx-danger)",
        _ => "var(--mx-steel-400)",
    };

    /// <summary>
    /// Faint badge backgrounds for each action, with a near-transparent fallback for other actions.
    /// </summary>
    private static string ActionBg(AuditActionType a) => a switch
    {
        AuditActionType.Create => "rgba(45,122,74,0.15)",
        AuditActionType.Update => "rgba(212,175,55,0.15)",
        AuditActionType.Delete => "rgba(176,42,55,0.15)",
        _ => "rgba(255,255,255,0.05)",
    };

    /// <summary>
    /// Re-indents stored JSON for display. Null or whitespace gives a dash. Text that does not
    /// parse is returned unchanged by the catch, so bad data still shows. For example, {"a":1}
    /// comes back on three lines with the property indented.
    /// </summary>
    private static string FormatJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "—";
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return System.Text.Json.JsonSerializer.Serialize(doc,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
        catch { return json; }
    }
}
