/*
 * Shows the cash treasury for one chosen day and lets users record manual cash entries against it.
 * ReloadAsync asks the injected treasury service for that day's summary. It runs once at start,
 * again when the date input changes, and again after a successful dialog submit. The render
 * methods draw the cached summary as totals cards, an optional per-source table and a transaction
 * list; the direction filter works on that cached data without calling the service. The dialog
 * keeps its inputs in the _dialog* fields: OpenDialog resets them and ConfirmDialog sends them to
 * the service. The render tree is built by hand, so each sequence number is a fixed constant tied
 * to its position in the code.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages.Treasury;

/// <summary>
/// The component is reachable at /treasury; BuildRenderTree is overridden directly rather than
/// produced from markup.
/// </summary>
[Route("/treasury")]
public class Index : ComponentBase
{
    /// <summary>
    /// The same code is passed to GetDayAsync when loading and to the Money values built in
    /// ConfirmDialog, so loading and recording always use the same currency.
    /// </summary>
    private const string DefaultCurrency = "EGP";

    [Inject] private RalteRel.Business.Treasury.ITreasuryService Treasury { get; set; } = default!;
    [Inject] private ILogger<Index> Logger { get; set; } = default!;

    /// <summary>
    /// Starts on today's date in the local time zone of the process running the component;
    /// OnDateChanged replaces it.
    /// </summary>
    private DateOnly _date = DateOnly.FromDateTime(DateTime.Now);
    /// <summary>
    /// Stays null until the first ReloadAsync finishes, and RenderPage shows a loading placeholder
    /// while it is null. Later reloads overwrite it only after the await, so the old day stays on
    /// screen until the new one arrives.
    /// </summary>
    private RalteRel.Business.Treasury.DailySummary? _summary;
    /// <summary>
    /// Null means all directions are listed; In or Out limits the transaction table to that
    /// direction.
    /// </summary>
    private CashDirection? _directionFilter;
    /// <summary>
    /// None hides the dialog. The other values decide which input fields RenderDialog shows and
    /// which service method ConfirmDialog calls.
    /// </summary>
    private DialogMode _dialogMode = DialogMode.None;
    private decimal _dialogAmount;
    /// <summary>
    /// Holds the bank name in BankTransfer mode and the reason text in Deposit and Withdraw modes,
    /// because both inputs bind to this one field.
    /// </summary>
    private string _dialogSource = string.Empty;
    private string _dialogReference = string.Empty;
    private string _dialogNotes = string.Empty;
    /// <summary>
    /// Null hides the dialog's alert box. ConfirmDialog fills it from the service errors or with a
    /// generic message when an exception is thrown.
    /// </summary>
    private string? _dialogError;
    /// <summary>
    /// True only while ConfirmDialog is running; RenderDialog uses it to disable both buttons and
    /// to change the confirm label.
    /// </summary>
    private bool _busy;

    private const string FieldStyle = "color: var(--mx-navy-950);";

    /// <summary>
    /// The whole page body is passed as ChildContent to RequirePermission with the code
    /// Treasury.View. RequirePermission decides whether the body is shown.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "الخزينة — مدير إكس")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Treasury.View");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the header with the date picker and action buttons, then either the loading
    /// placeholder or the summary, and then the dialog when one is open. Its sequence numbers
    /// continue from BuildRenderTree, and RenderActions has its own range (23–39) inside its nested
    /// fragment.
    /// </summary>
    private void RenderPage(RenderTreeBuilder b)
    {
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "mx-page-header");
        b.AddMarkupContent(9, "<div><h1 class=\"mx-page-title\">الخزينة</h1>\n            <p style=\"color: var(--mx-steel-300); margin: 6px 0 0 0; font-size: 13px;\">\n                حركة الكاش اليومية. يجمع البيع والمصروفات والتحصيلات في كشف واحد.\n            </p></div>\n        ");
        b.OpenElement(10, "div");
        b.AddAttribute(11, "style", "display:flex; gap: 8px; align-items:center;");
        b.OpenElement(12, "input");
        b.AddAttribute(13, "type", "date");
        b.AddAttribute(14, "class", "mx-auth-input");
        b.AddAttribute(15, "dir", "ltr");
        b.AddAttribute(16, "style", "max-width: 180px;");
        // The yyyy-MM-dd invariant format is what an HTML date input expects, and OnDateChanged
        // parses the value with the same pattern.
        b.AddAttribute(17, "value", _date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The value is wired through onchange instead of two-way binding, so every date change
        // goes through OnDateChanged and triggers a reload.
        b.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDateChanged));
        b.CloseElement();
        b.AddMarkupContent(19, "\n            ");
        // The action buttons are wrapped in a second permission check with the code Treasury.Edit,
        // nested inside the view check.
        b.OpenComponent<RequirePermission>(20);
        b.AddComponentParameter(21, "Code", "Treasury.Edit");
        b.AddAttribute(22, "ChildContent", (RenderFragment)RenderActions);
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();

        if (_summary is null)
        {
            b.AddMarkupContent(40, "<div class=\"mx-empty\">جاري التحميل…</div>");
        }
        else
        {
            RenderSummary(b, _summary);
        }

        // The dialog is rendered after the page content, so its overlay comes last in the DOM.
        if (_dialogMode != DialogMode.None)
        {
            RenderDialog(b);
        }
    }

    /// <summary>
    /// Each button only opens the dialog in a different mode. No service call happens until
    /// ConfirmDialog runs.
    /// </summary>
    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenElement(23, "button");
        b.AddAttribute(24, "type", "button");
        b.AddAttribute(25, "class", "mx-button-secondary");
        b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDeposit));
        b.AddMarkupContent(27, "+ إيداع نقدي");
        b.CloseElement();
        b.AddMarkupContent(28, "\n                ");
        b.OpenElement(29, "button");
        b.AddAttribute(30, "type", "button");
        b.AddAttribute(31, "class", "mx-button-secondary");
        b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenWithdraw));
        b.AddMarkupContent(33, "- سحب نقدي");
        b.CloseElement();
        b.AddMarkupContent(34, "\n                ");
        b.OpenElement(35, "button");
        b.AddAttribute(36, "type", "button");
        b.AddAttribute(37, "class", "mx-button-primary");
        b.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBank));
        b.AddMarkupContent(39, "تحويل للبنك");
        b.CloseElement();
    }

    /// <summary>
    /// Draws four total cards (opening, in, out, closing), then a per-source table when there are
    /// buckets, then the transaction card with its direction filter buttons. Only the closing card
    /// shows the currency code; the other cards show bare amounts.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder b, DailySummary summary)
    {
        b.OpenElement(41, "div");
        b.AddAttribute(42, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(180px, 1fr)); gap: 12px; margin-bottom: 16px;");

        b.OpenElement(43, "div");
        b.AddAttribute(44, "class", "mx-card");
        b.AddMarkupContent(45, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">الرصيد الافتتاحي</div>\n                ");
        b.OpenElement(46, "div");
        b.AddAttribute(47, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 600;");
        b.AddContent(48, FormatAmount(summary.Opening.Amount));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(49, "\n            ");

        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "mx-card");
        b.AddMarkupContent(52, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">إجمالي الإيداعات</div>\n                ");
        b.OpenElement(53, "div");
        b.AddAttribute(54, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 600; color: var(--mx-success);");
        b.AddMarkupContent(55, "\n                    + ");
        b.AddContent(56, FormatAmount(summary.TotalIn.Amount));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(57, "\n            ");

        b.OpenElement(58, "div");
        b.AddAttribute(59, "class", "mx-card");
        b.AddMarkupContent(60, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">إجمالي السحوبات</div>\n                ");
        b.OpenElement(61, "div");
        b.AddAttribute(62, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 600; color: var(--mx-danger);");
        b.AddMarkupContent(63, "\n                    - ");
        b.AddContent(64, FormatAmount(summary.TotalOut.Amount));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(65, "\n            ");

        b.OpenElement(66, "div");
        b.AddAttribute(67, "class", "mx-card");
        b.AddAttribute(68, "style", "background: linear-gradient(135deg, rgba(212,175,55,0.18), rgba(212,175,55,0.05));\n                                        border: 1px solid rgba(212,175,55,0.3);");
        b.AddMarkupContent(69, "<div style=\"color: var(--mx-gold-300); font-size: 12px;\">الرصيد الحالي</div>\n                ");
        b.OpenElement(70, "div");
        b.AddAttribute(71, "style", "font-family: var(--mx-font-num); font-size: 28px; font-weight: 700; color: var(--mx-gold-500);");
        b.AddContent(72, FormatAmount(summary.Closing.Amount));
        b.AddMarkupContent(73, "\n                    ");
        b.OpenElement(74, "span");
        b.AddAttribute(75, "style", "font-size: 12px; color: var(--mx-steel-300);");
        b.AddContent(76, summary.Closing.CurrencyCode);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        // The per-source table is left out completely when the summary has no buckets.
        if (summary.BySource.Count > 0)
        {
            b.OpenElement(77, "div");
            b.AddAttribute(78, "class", "mx-card");
            b.AddAttribute(79, "style", "margin-bottom: 16px;");
            b.AddMarkupContent(80, "<div class=\"mx-card-title\">ملخص بحسب المصدر</div>\n                ");
            b.OpenElement(81, "div");
            b.AddAttribute(82, "style", "overflow:auto;");
            b.OpenElement(83, "table");
            b.AddAttribute(84, "class", "mx-table");
            b.AddMarkupContent(85, "<thead><tr><th>المصدر</th>\n                                <th class=\"mx-num\">إيداع</th>\n                                <th class=\"mx-num\">سحب</th>\n                                <th class=\"mx-num\">الصافي</th></tr></thead>\n                        ");
            b.OpenElement(86, "tbody");
            foreach (var bucket in summary.BySource)
            {
                // Net is worked out here for each bucket and can be negative. For example, in 500
                // and out 620 gives -120, which FormatAmount shows as "-120.00".
                var net = bucket.TotalIn.Amount - bucket.TotalOut.Amount;
                b.OpenElement(87, "tr");
                b.OpenElement(88, "td");
                b.AddContent(89, SourceLabel(bucket.Source));
                b.CloseElement();
                b.AddMarkupContent(90, "\n                                    ");
                b.OpenElement(91, "td");
                b.AddAttribute(92, "class", "mx-num");
                b.AddAttribute(93, "style", "color: var(--mx-success);");
                // The in and out columns show a dash for zero. The net column uses FormatAmount
                // instead, so a zero net shows as "0.00".
                b.AddContent(94, FormatAmountOrDash(bucket.TotalIn.Amount));
                b.CloseElement();
                b.AddMarkupContent(95, "\n                                    ");
                b.OpenElement(96, "td");
                b.AddAttribute(97, "class", "mx-num");
                b.AddAttribute(98, "style", "color: var(--mx-danger);");
                b.AddContent(99, FormatAmountOrDash(bucket.TotalOut.Amount));
                b.CloseElement();
                b.AddMarkupContent(100, "\n                                    ");
                b.OpenElement(101, "td");
                b.AddAttribute(102, "class", "mx-num");
                b.AddAttribute(103, "style", "font-weight: 600;");
                b.AddContent(104, FormatAmount(net));
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(105, "div");
        b.AddAttribute(106, "class", "mx-card");
        b.OpenElement(107, "div");
        b.AddAttribute(108, "class", "mx-card-title");
        b.AddAttribute(109, "style", "display:flex; justify-content:space-between; align-items:center;");
        b.AddMarkupContent(110, "<span>الحركات</span>\n                ");
        b.OpenElement(111, "div");
        b.AddAttribute(112, "style", "display:flex; gap: 8px; font-size: 12px;");

        b.OpenElement(113, "button");
        b.AddAttribute(114, "type", "button");
        // The active class is appended only to the button matching the current filter. The leading
        // space in the class string keeps the two class names apart.
        b.AddAttribute(115, "class", "mx-quick-filter " + (!_directionFilter.HasValue ? "active" : ""));
        // Each lambda passes its own fixed filter value. Because the callback's receiver is this
        // component, Blazor re-renders after SetDirectionFilter, which only sets the field.
        b.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDirectionFilter(null)));
        b.AddMarkupContent(117, "الكل");
        b.CloseElement();
        b.AddMarkupContent(118, "\n                    ");

        b.OpenElement(119, "button");
        b.AddAttribute(120, "type", "button");
        b.AddAttribute(121, "class", "mx-quick-filter " + (_directionFilter == CashDirection.In ? "active" : ""));
        b.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDirectionFilter(CashDirection.In)));
        b.AddMarkupContent(123, "داخل");
        b.CloseElement();
        b.AddMarkupContent(124, "\n                    ");

        b.OpenElement(125, "button");
        b.AddAttribute(126, "type", "button");
        b.AddAttribute(127, "class", "mx-quick-filter " + (_directionFilter == CashDirection.Out ? "active" : ""));
        b.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDirectionFilter(CashDirection.Out)));
        b.AddMarkupContent(129, "خارج");
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();

        // The filter runs on the cached summary each render with no reload. ToList turns the
        // filtered query into an IReadOnlyList so Count can be checked below. The comparison with
        // the nullable filter is only reached when it has a value.
        IReadOnlyList<TreasuryTransactionRow> rows = _directionFilter.HasValue
            ? summary.Transactions.Where(t => t.Direction == _directionFilter).ToList()
            : summary.Transactions;

        // The empty message also appears when the day has transactions but none match the selected
        // direction.
        if (rows.Count == 0)
        {
            b.AddMarkupContent(130, "<div class=\"mx-empty\" style=\"padding: 24px;\">لا توجد حركات.</div>");
        }
        else
        {
            b.OpenElement(131, "div");
            b.AddAttribute(132, "style", "overflow:auto;");
            b.OpenElement(133, "table");
            b.AddAttribute(134, "class", "mx-table");
            b.AddMarkupContent(135, "<thead><tr><th>الوقت</th>\n                                <th>المصدر</th>\n                                <th>المرجع</th>\n                                <th>الوصف</th>\n                                <th class=\"mx-num\">داخل</th>\n                                <th class=\"mx-num\">خارج</th></tr></thead>\n                        ");
            b.OpenElement(136, "tbody");
            foreach (var row in rows)
            {
                b.OpenElement(137, "tr");
                b.OpenElement(138, "td");
                // The time is converted with ToLocalTime and only hours and minutes are shown,
                // since the whole table covers one day.
                b.AddContent(139, row.TransactionDate.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
                b.CloseElement();
                b.AddMarkupContent(140, "\n                                    ");
                b.OpenElement(141, "td");
                b.AddContent(142, SourceLabel(row.Source));
                b.CloseElement();
                b.AddMarkupContent(143, "\n                                    ");
                b.OpenElement(144, "td");
                b.AddAttribute(145, "style", "font-family: var(--mx-font-mono); font-size: 12px; color: var(--mx-steel-500);");
                b.AddContent(146, row.ReferenceType);
                b.CloseElement();
                b.AddMarkupContent(147, "\n                                    ");
                b.OpenElement(148, "td");
                // A row with null Notes shows a dash instead of an empty cell.
                b.AddContent(149, row.Notes ?? "—");
                b.CloseElement();
                b.AddMarkupContent(150, "\n                                    ");
                b.OpenElement(151, "td");
                b.AddAttribute(152, "class", "mx-num");
                b.AddAttribute(153, "style", "color: var(--mx-success);");
                // The amount goes in the "in" column for In rows and the "out" column for Out
                // rows; the other column shows a dash.
                b.AddContent(154, row.Direction == CashDirection.In ? FormatAmount(row.Amount.Amount) : "—");
                b.CloseElement();
                b.AddMarkupContent(155, "\n                                    ");
                b.OpenElement(156, "td");
                b.AddAttribute(157, "class", "mx-num");
                b.AddAttribute(158, "style", "color: var(--mx-danger);");
                b.AddContent(159, row.Direction == CashDirection.Out ? FormatAmount(row.Amount.Amount) : "—");
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Clicking the overlay closes the dialog. The inner box stops click propagation, so clicks
    /// inside the form do not reach the overlay's close handler.
    /// </summary>
    private void RenderDialog(RenderTreeBuilder b)
    {
        b.OpenElement(160, "div");
        b.AddAttribute(161, "class", "mx-overlay");
        b.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        b.OpenElement(163, "div");
        b.AddAttribute(164, "class", "mx-dialog");
        b.AddAttribute(165, "style", "max-width: 460px;");
        b.AddEventStopPropagationAttribute(166, "onclick", true);
        b.OpenElement(167, "h2");
        b.AddAttribute(168, "class", "mx-dialog-title");
        b.AddContent(169, DialogTitle);
        b.CloseElement();
        b.AddMarkupContent(170, "\n\n                ");

        b.OpenElement(171, "div");
        b.AddAttribute(172, "class", "mx-form-field");
        b.AddAttribute(173, "style", FieldStyle);
        b.AddMarkupContent(174, "<label>المبلغ</label>\n                    ");
        b.OpenElement(175, "input");
        b.AddAttribute(176, "type", "number");
        // The min and step attributes only limit the browser's number control; ConfirmDialog
        // passes _dialogAmount on without checking it first.
        b.AddAttribute(177, "min", "0.01");
        b.AddAttribute(178, "step", "0.01");
        b.AddAttribute(179, "class", "mx-auth-input");
        b.AddAttribute(180, "dir", "ltr");
        // This is two-way binding written by hand. The value is formatted with the invariant
        // culture, and the binder parses input with the invariant culture into _dialogAmount.
        // SetUpdatesAttributeName marks "value" as changed by the element itself, so the renderer
        // keeps it in step with what the user types.
        b.AddAttribute(181, "value", BindConverter.FormatValue(_dialogAmount, CultureInfo.InvariantCulture));
        b.AddAttribute(182, "oninput", EventCallback.Factory.CreateBinder(this, (decimal value) => _dialogAmount = value, _dialogAmount, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        // Bank transfer mode shows a bank name input and a reference input. The other modes show a
        // single reason input. Both the bank name and the reason write to _dialogSource.
        if (_dialogMode == DialogMode.BankTransfer)
        {
            b.OpenElement(183, "div");
            b.AddAttribute(184, "class", "mx-form-field");
            b.AddAttribute(185, "style", FieldStyle);
            b.AddMarkupContent(186, "<label>اسم البنك</label>\n                        ");
            b.OpenElement(187, "input");
            b.AddAttribute(188, "type", "text");
            b.AddAttribute(189, "maxlength", "80");
            b.AddAttribute(190, "class", "mx-auth-input");
            b.AddAttribute(191, "value", BindConverter.FormatValue(_dialogSource));
            // The null-forgiving operator assigns the binder's value as it is, keeping the field's
            // non-nullable type.
            b.AddAttribute(192, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _dialogSource = value!, _dialogSource));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(193, "\n                    ");
            b.OpenElement(194, "div");
            b.AddAttribute(195, "class", "mx-form-field");
            b.AddAttribute(196, "style", FieldStyle);
            b.AddMarkupContent(197, "<label>رقم العملية / المرجع</label>\n                        ");
            b.OpenElement(198, "input");
            b.AddAttribute(199, "type", "text");
            b.AddAttribute(200, "maxlength", "60");
            b.AddAttribute(201, "class", "mx-auth-input");
            b.AddAttribute(202, "value", BindConverter.FormatValue(_dialogReference));
            b.AddAttribute(203, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _dialogReference = value!, _dialogReference));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(204, "div");
            b.AddAttribute(205, "class", "mx-form-field");
            b.AddAttribute(206, "style", FieldStyle);
            b.AddMarkupContent(207, "<label>السبب</label>\n                        ");
            b.OpenElement(208, "input");
            b.AddAttribute(209, "type", "text");
            b.AddAttribute(210, "maxlength", "80");
            b.AddAttribute(211, "class", "mx-auth-input");
            // The placeholder depends on the mode. DialogSourcePlaceholder returns an empty string
            // for modes that never reach this branch.
            b.AddAttribute(212, "placeholder", DialogSourcePlaceholder);
            b.AddAttribute(213, "value", BindConverter.FormatValue(_dialogSource));
            b.AddAttribute(214, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _dialogSource = value!, _dialogSource));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(215, "div");
        b.AddAttribute(216, "class", "mx-form-field");
        b.AddAttribute(217, "style", FieldStyle);
        b.AddMarkupContent(218, "<label>ملاحظات</label>\n                    ");
        b.OpenElement(219, "input");
        b.AddAttribute(220, "type", "text");
        b.AddAttribute(221, "maxlength", "400");
        b.AddAttribute(222, "class", "mx-auth-input");
        b.AddAttribute(223, "value", BindConverter.FormatValue(_dialogNotes));
        b.AddAttribute(224, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _dialogNotes = value!, _dialogNotes));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        if (_dialogError != null)
        {
            b.OpenElement(225, "div");
            b.AddAttribute(226, "class", "mx-auth-alert");
            b.AddContent(227, _dialogError);
            b.CloseElement();
        }

        b.OpenElement(228, "div");
        b.AddAttribute(229, "class", "mx-dialog-actions");
        b.OpenElement(230, "button");
        b.AddAttribute(231, "type", "button");
        b.AddAttribute(232, "class", "mx-button-secondary");
        b.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        // Both buttons are disabled while a submit is running, which blocks a second confirm
        // during the service call.
        b.AddAttribute(234, "disabled", _busy);
        b.AddMarkupContent(235, "إلغاء");
        b.CloseElement();
        b.AddMarkupContent(236, "\n                    ");
        b.OpenElement(237, "button");
        b.AddAttribute(238, "type", "button");
        b.AddAttribute(239, "class", "mx-button-primary");
        b.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDialog));
        b.AddAttribute(241, "disabled", _busy);
        b.AddContent(242, _busy ? "جاري الحفظ…" : "تأكيد");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Always uses group separators and two decimals in the invariant culture, so 1234.5 becomes
    /// "1,234.50" whatever the user's locale.
    /// </summary>
    private static string FormatAmount(decimal value) =>
        value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only positive values are formatted, so 0 becomes "—" and 75 becomes "75.00".
    /// </summary>
    private static string FormatAmountOrDash(decimal value) =>
        value > 0m ? FormatAmount(value) : "—";

    /// <summary>
    /// Input that is not a string or does not parse as yyyy-MM-dd is ignored. For example, clearing
    /// the field sends an empty string, which fails TryParseExact, so _date and the shown summary
    /// stay as they were.
    /// </summary>
    private async Task OnDateChanged(ChangeEventArgs e)
    {
        if (e.Value is string s && DateOnly.TryParseExact(
            s,
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var parsed))
        {
            _date = parsed;
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Gives the dialog heading for the current mode, and an empty string for None.
    /// </summary>
    private string DialogTitle => _dialogMode switch
    {
        DialogMode.Deposit => "إيداع نقدي",
        DialogMode.Withdraw => "سحب نقدي",
        DialogMode.BankTransfer => "تحويل للبنك",
        _ => string.Empty,
    };

    /// <summary>
    /// Only Deposit and Withdraw have example text; bank transfer mode never shows the reason
    /// input.
    /// </summary>
    private string DialogSourcePlaceholder => _dialogMode switch
    {
        DialogMode.Deposit => "مثلاً: إيداع المالك",
        DialogMode.Withdraw => "مثلاً: سحب شخصي",
        _ => string.Empty,
    };

    /// <summary>
    /// The first load happens here; until it finishes, _summary is null and the loading placeholder
    /// is shown.
    /// </summary>
    protected override async Task OnInitializedAsync() => await ReloadAsync();

    /// <summary>
    /// Fetches the summary for _date in the fixed currency and replaces the cache. StateHasChanged
    /// is called explicitly so the new data is drawn even when this runs from lifecycle code rather
    /// than an event callback. Exceptions from the service are not caught here and go to the
    /// caller.
    /// </summary>
    private async Task ReloadAsync()
    {
        _summary = await Treasury.GetDayAsync(_date, DefaultCurrency);
        StateHasChanged();
    }

    /// <summary>
    /// Only stores the filter; the re-render that applies it comes from the event callback.
    /// </summary>
    private void SetDirectionFilter(CashDirection? d) => _directionFilter = d;

    private void OpenDeposit() => OpenDialog(DialogMode.Deposit);
    private void OpenWithdraw() => OpenDialog(DialogMode.Withdraw);
    private void OpenBank() => OpenDialog(DialogMode.BankTransfer);

    /// <summary>
    /// Clears every input and any old error before showing the dialog, so values from a cancelled
    /// or earlier entry are not carried into the new one.
    /// </summary>
    private void OpenDialog(DialogMode mode)
    {
        _dialogMode = mode;
        _dialogAmount = 0m;
        _dialogSource = string.Empty;
        _dialogReference = string.Empty;
        _dialogNotes = string.Empty;
        _dialogError = null;
    }

    /// <summary>
    /// Only hides the dialog. The typed values stay in the fields until the next OpenDialog clears
    /// them.
    /// </summary>
    private void CloseDialog() => _dialogMode = DialogMode.None;

    /// <summary>
    /// Clears any old error and sets _busy before the first await, so the re-render during the
    /// service call shows disabled buttons. A failed result keeps the dialog open with the joined
    /// errors. Success closes the dialog and reloads the day. Any exception, including one thrown
    /// while building Money, is logged and replaced by a generic message. The finally block always
    /// clears _busy.
    /// </summary>
    private async Task ConfirmDialog()
    {
        _dialogError = null;
        _busy = true;
        try
        {
            var amount = new Money(_dialogAmount, DefaultCurrency);
            // Deposit and Withdraw send the amount, the reason and the notes. BankTransfer sends
            // the amount, the bank name and the reference. Any other mode becomes a failed Result
            // with a fixed message, so it goes down the same error path as a service failure.
            var result = _dialogMode switch
            {
                DialogMode.Deposit => await Treasury.RecordManualInAsync(amount, _dialogSource, _dialogNotes),
                DialogMode.Withdraw => await Treasury.RecordManualOutAsync(amount, _dialogSource, _dialogNotes),
                DialogMode.BankTransfer => await Treasury.TransferToBankAsync(amount, _dialogSource, _dialogReference),
                _ => RalteRel.Core.Common.Result<Guid>.Fail("حالة غير معروفة."),
            };
            if (!result.Success)
            {
                // All returned error messages are joined with a middle-dot separator into one line
                // for the alert.
                _dialogError = string.Join(" · ", result.Errors);
            }
            else
            {
                // The dialog is closed before reloading, so the refreshed summary is drawn without
                // the overlay.
                _dialogMode = DialogMode.None;
                await ReloadAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Treasury manual entry failed.");
            _dialogError = "حدث خطأ.";
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Turns a cash source into its display label for both tables. Any enum value not listed falls
    /// back to its enum name through ToString.
    /// </summary>
    private static string SourceLabel(CashSource s) => s switch
    {
        CashSource.Sale => "مبيعات",
        CashSource.Refund => "مرتجعات",
        CashSource.Customer => "تحصيل عملاء",
        CashSource.Supplier => "دفع موردين",
        CashSource.Expense => "مصروفات",
        CashSource.Manual => "يدوي",
        CashSource.OpeningBalance => "رصيد افتتاحي",
        CashSource.ClosingBalance => "رصيد إقفال",
        CashSource.BankTransfer => "تحويل بنكي",
        _ => s.ToString(),
    };

    /// <summary>
    /// None means no dialog is open. Each other value picks a dialog layout in RenderDialog and a
    /// service call in ConfirmDialog.
    /// </summary>
    private enum DialogMode { None, Deposit, Withdraw, BankTransfer }
}
