using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RalteRel.Business.Dashboard;
using RalteRel.UI.Components.Authorization;

namespace RalteRel.UI.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/dashboard")]
public class Dashboard : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDashboardService DashSvc { get; set; } = default!;
    [Inject] private Business.Authentication.CurrentUserService Session { get; set; } = default!;

    private DashboardSnapshot? _snapshot;
    private List<DashboardAlert> _alerts = [];

    /// <summary>
    /// Sequence numbers must stay fixed for each source position so the renderer can diff frames
    /// between renders. Loop bodies reuse the same numbers on every iteration, so renumbering or
    /// reordering calls here changes how updates are matched.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __b)
    {
        __b.OpenComponent<PageTitle>(0);
        __b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(2, "الرئيسية — مدير إكس")));
        __b.CloseComponent();
        __b.AddMarkupContent(3, "\n\n");

        // ── Header ──
        __b.OpenElement(4, "div");
        __b.AddAttribute(5, "class", "mx-page-header");
        __b.OpenElement(6, "div");
        __b.OpenElement(7, "h1");
        __b.AddAttribute(8, "class", "mx-page-title");
        __b.AddContent(9, Greeting());
        __b.AddMarkupContent(10, "، ");
        // When FullName is null, the greeting falls back to the username.
        __b.AddContent(11, Session.FullName ?? Session.Username);
        __b.CloseElement();
        __b.AddMarkupContent(12, "\n        ");
        __b.OpenElement(13, "div");
        __b.AddAttribute(14, "style", "color: var(--mx-steel-300); font-size: 13px; margin-top: 6px;");
        // The date is formatted in the ar-EG culture, so day and month names come out in Arabic.
        // Amounts elsewhere use the invariant culture for Western digits and separators.
        __b.AddContent(15, DateTime.Today.ToString("dddd · yyyy MMMM d", CultureInfo.GetCultureInfo("ar-EG")));
        __b.CloseElement();
        __b.CloseElement();
        __b.AddMarkupContent(16, "\n    ");
        __b.OpenElement(17, "button");
        __b.AddAttribute(18, "type", "button");
        __b.AddAttribute(19, "class", "mx-button-secondary");
        // Refresh reloads the snapshot and alerts in place without navigating away. While the
        // calls are in flight, the previous data stays on screen.
        __b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        __b.AddMarkupContent(21, "↻ تحديث");
        __b.CloseElement();
        __b.CloseElement();

        // ── Alerts ──
        if (_alerts.Count > 0)
        {
            __b.OpenElement(22, "div");
            __b.AddAttribute(23, "style", "display:flex; flex-direction:column; gap: 8px; margin-bottom: 16px;");
            foreach (var alert in _alerts)
            {
                var (color, bg) = AlertColor(alert.Severity);
                __b.OpenElement(24, "div");
                __b.AddAttribute(25, "style", "background: " + bg + "; border: 1px solid " + color + ";\n                        padding: 10px 14px; border-radius: var(--mx-radius-md);\n                        display:flex; justify-content:space-between; align-items:center;");
                __b.OpenElement(26, "span");
                __b.AddAttribute(27, "style", "color: " + color + "; font-size: 13px;");
                __b.AddMarkupContent(28, "⚠ ");
                __b.AddContent(29, alert.Title);
                __b.CloseElement();
                // The view button appears only for alerts that carry a URL. Alerts without one are
                // shown as text only.
                if (alert.ActionUrl != null)
                {
                    __b.OpenElement(30, "button");
                    __b.AddAttribute(31, "type", "button");
                    __b.AddAttribute(32, "class", "mx-button-secondary");
                    __b.AddAttribute(33, "style", "font-size: 12px; padding: 4px 10px;");
                    // The foreach variable is a fresh copy on each iteration, so every button
                    // navigates to its own alert's URL rather than the last one's.
                    __b.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(alert.ActionUrl)));
                    __b.AddMarkupContent(35, "عرض");
                    __b.CloseElement();
                }
                __b.CloseElement();
            }
            __b.CloseElement();
        }

        // Alerts are drawn before this check, so they appear even while the snapshot is still
        // null. Everything below can assume a non-null snapshot.
        if (_snapshot is null)
        {
            __b.AddMarkupContent(36, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        var s = _snapshot;
        var inv = CultureInfo.InvariantCulture;

        // ── KPI row ──
        __b.OpenElement(37, "div");
        __b.AddAttribute(38, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(220px, 1fr)); gap: 12px; margin-bottom: 16px;");
        // Only today's card uses the gold highlight. The week card is drawn plain.
        __b.AddContent(39, KpiCard("مبيعات اليوم", s.TodaySales, true));
        __b.AddMarkupContent(40, "\n        ");
        __b.AddContent(41, KpiCard("مبيعات الأسبوع", s.WeekSales, false));
        __b.AddMarkupContent(42, "\n        ");

        __b.OpenElement(43, "div");
        __b.AddAttribute(44, "class", "mx-card");
        __b.AddMarkupContent(45, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">النقدية في الصندوق</div>\n            ");
        __b.OpenElement(46, "div");
        __b.AddAttribute(47, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700;");
        // Cash on hand is formatted with two decimals and invariant grouping. For example, 12345.6
        // shows as "12,345.60".
        __b.AddContent(48, s.CashOnHand.Amount.ToString("N2", inv));
        __b.AddMarkupContent(49, "\n                ");
        __b.OpenElement(50, "span");
        __b.AddAttribute(51, "style", "font-size: 11px; color: var(--mx-steel-300);");
        __b.AddContent(52, s.CashOnHand.CurrencyCode);
        __b.CloseElement();
        __b.CloseElement();
        // The shift line is shown only when the snapshot reports open-shift hours. A null value
        // means no line.
        if (s.OpenShiftHours is int shiftHours)
        {
            __b.OpenElement(53, "div");
            __b.AddAttribute(54, "style", "font-size: 11px; color: var(--mx-steel-500); margin-top: 4px;");
            __b.AddMarkupContent(55, "\n                    وردية مفتوحة منذ ");
            __b.AddContent(56, shiftHours);
            __b.AddMarkupContent(57, " ساعة\n                ");
            __b.CloseElement();
        }
        __b.CloseElement();
        __b.AddMarkupContent(58, "\n        ");

        __b.OpenElement(59, "div");
        __b.AddAttribute(60, "class", "mx-card");
        __b.AddMarkupContent(61, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">قيمة المخزون</div>\n            ");
        __b.OpenElement(62, "div");
        __b.AddAttribute(63, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700;");
        // A null inventory value renders as a dash rather than 0.00, so "not available" stays
        // distinct from "empty stock". No currency code is shown for this figure.
        __b.AddContent(64, s.InventoryValue?.Amount.ToString("N2", inv) ?? "—");
        __b.CloseElement();
        // The below-minimum note appears only for a positive count.
        if (s.LowStockCount > 0)
        {
            __b.OpenElement(65, "div");
            __b.AddAttribute(66, "style", "font-size: 11px; color: var(--mx-warning); margin-top: 4px;");
            __b.AddContent(67, s.LowStockCount);
            __b.AddMarkupContent(68, " تحت الحد\n                ");
            __b.CloseElement();
        }
        __b.CloseElement();
        __b.CloseElement();

        // ── Charts row ──
        __b.OpenElement(69, "div");
        __b.AddAttribute(70, "style", "display:grid; grid-template-columns: 2fr 1fr; gap: 16px; margin-bottom: 16px;");
        __b.OpenElement(71, "div");
        __b.AddAttribute(72, "class", "mx-card");
        __b.AddMarkupContent(73, "<div class=\"mx-card-title\">مبيعات اليوم بالساعة</div>\n            ");
        __b.AddContent(74, RenderHourlyChart(s.SalesByHourToday, s.Currency));
        __b.CloseElement();
        __b.AddMarkupContent(75, "\n        ");
        __b.OpenElement(76, "div");
        __b.AddAttribute(77, "class", "mx-card");
        __b.AddMarkupContent(78, "<div class=\"mx-card-title\">طرق الدفع اليوم</div>\n            ");
        __b.AddContent(79, RenderMethodBreakdown(s.SalesByMethodToday, s.Currency));
        __b.CloseElement();
        __b.CloseElement();

        // ── Lists row ──
        __b.OpenElement(80, "div");
        __b.AddAttribute(81, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(280px, 1fr)); gap: 16px; margin-bottom: 16px;");

        __b.OpenElement(82, "div");
        __b.AddAttribute(83, "class", "mx-card");
        __b.AddMarkupContent(84, "<div class=\"mx-card-title\" style=\"display:flex; justify-content:space-between;\"><span>الأكثر مبيعاً (الأسبوع)</span>\n                <a href=\"/reports/top-products\" style=\"font-size: 11px; color: var(--mx-gold-500);\">الكل ←</a></div>");
        // An empty list shows a placeholder line instead of an empty card. The same pattern is
        // used for low stock and overdue customers.
        if (s.TopProducts.Count == 0)
        {
            __b.AddMarkupContent(85, "<div style=\"color: var(--mx-steel-500); font-size: 12px;\">لا توجد بيانات.</div>");
        }
        else
        {
            foreach (var p in s.TopProducts)
            {
                __b.OpenElement(86, "div");
                __b.AddAttribute(87, "style", "display:flex; justify-content:space-between; padding: 6px 0;\n                                border-bottom: 1px dashed rgba(255,255,255,0.05);");
                __b.OpenElement(88, "span");
                __b.AddAttribute(89, "style", "font-size: 13px;");
                __b.AddContent(90, p.NameAr);
                __b.CloseElement();
                __b.AddMarkupContent(91, "\n                        ");
                __b.OpenElement(92, "span");
                __b.AddAttribute(93, "style", "font-family: var(--mx-font-num); font-size: 12px; color: var(--mx-gold-500);");
                __b.AddContent(94, p.Revenue.Amount.ToString("N2", inv));
                __b.CloseElement();
                __b.CloseElement();
            }
        }
        __b.CloseElement();
        __b.AddMarkupContent(95, "\n\n        ");

        __b.OpenElement(96, "div");
        __b.AddAttribute(97, "class", "mx-card");
        __b.AddMarkupContent(98, "<div class=\"mx-card-title\" style=\"display:flex; justify-content:space-between;\"><span>تحت الحد الأدنى</span>\n                <a href=\"/reports/low-stock\" style=\"font-size: 11px; color: var(--mx-gold-500);\">الكل ←</a></div>");
        if (s.LowStockTop.Count == 0)
        {
            __b.AddMarkupContent(99, "<div style=\"color: var(--mx-steel-500); font-size: 12px;\">كل الأصناف متوفرة.</div>");
        }
        else
        {
            foreach (var item in s.LowStockTop)
            {
                __b.OpenElement(100, "div");
                __b.AddAttribute(101, "style", "display:flex; justify-content:space-between; padding: 6px 0;\n                                border-bottom: 1px dashed rgba(255,255,255,0.05);");
                __b.OpenElement(102, "span");
                __b.AddAttribute(103, "style", "font-size: 13px;");
                __b.AddContent(104, item.NameAr);
                __b.CloseElement();
                __b.AddMarkupContent(105, "\n                        ");
                __b.OpenElement(106, "span");
                // A quantity of zero or less is shown in the danger colour. A positive quantity
                // under the minimum uses the warning colour.
                __b.AddAttribute(107, "style", "font-family: var(--mx-font-num); font-size: 12px;\n                                     color: " + (item.Quantity <= 0 ? "var(--mx-danger)" : "var(--mx-warning)") + ";");
                // The "0.###" format drops trailing zeros and keeps up to three decimals. For
                // example, 2.500 shows as "2.5" and 3 shows as "3".
                __b.AddContent(108, item.Quantity.ToString("0.###", inv));
                __b.AddContent(109, " / ");
                __b.AddContent(110, item.MinLevel.ToString("0.###", inv));
                __b.CloseElement();
                __b.CloseElement();
            }
        }
        __b.CloseElement();
        __b.AddMarkupContent(111, "\n\n        ");

        __b.OpenElement(112, "div");
        __b.AddAttribute(113, "class", "mx-card");
        __b.AddMarkupContent(114, "<div class=\"mx-card-title\" style=\"display:flex; justify-content:space-between;\"><span>عملاء عليهم متأخرات</span>\n                <a href=\"/reports/ar-aging\" style=\"font-size: 11px; color: var(--mx-gold-500);\">الكل ←</a></div>");
        if (s.OverdueCustomers.Count == 0)
        {
            __b.AddMarkupContent(115, "<div style=\"color: var(--mx-steel-500); font-size: 12px;\">لا توجد متأخرات.</div>");
        }
        else
        {
            foreach (var c in s.OverdueCustomers)
            {
                __b.OpenElement(116, "div");
                __b.AddAttribute(117, "style", "display:flex; justify-content:space-between; padding: 6px 0;\n                                border-bottom: 1px dashed rgba(255,255,255,0.05);");
                __b.OpenElement(118, "span");
                __b.AddAttribute(119, "style", "font-size: 13px;");
                __b.AddContent(120, c.NameAr);
                __b.CloseElement();
                __b.AddMarkupContent(121, "\n                        ");
                __b.OpenElement(122, "span");
                __b.AddAttribute(123, "style", "font-family: var(--mx-font-num); font-size: 12px; color: var(--mx-warning);");
                __b.AddContent(124, c.Balance.Amount.ToString("N2", inv));
                __b.AddMarkupContent(125, "\n                            ");
                __b.OpenElement(126, "span");
                __b.AddAttribute(127, "style", "color: var(--mx-steel-500); font-size: 10px;");
                __b.AddMarkupContent(128, "· ");
                __b.AddContent(129, c.DaysOverdue);
                __b.AddMarkupContent(130, " يوم");
                __b.CloseElement();
                __b.CloseElement();
                __b.CloseElement();
            }
        }
        __b.CloseElement();
        __b.CloseElement();

        // ── Quick actions ──
        __b.OpenElement(131, "div");
        __b.AddAttribute(132, "style", "display:flex; gap: 12px; flex-wrap:wrap; margin-bottom: 24px;");

        // Each quick action is wrapped in RequirePermission with its permission code. The reports
        // button further down has no such wrapper.
        __b.OpenComponent<RequirePermission>(133);
        __b.AddComponentParameter(134, "Code", "Sales.Create");
        __b.AddAttribute(135, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(136, "button");
            c.AddAttribute(137, "type", "button");
            c.AddAttribute(138, "class", "mx-button-primary");
            c.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/pos")));
            c.AddMarkupContent(140, "\n                + بيع جديد\n            ");
            c.CloseElement();
        }));
        __b.CloseComponent();
        __b.AddMarkupContent(141, "\n        ");

        __b.OpenComponent<RequirePermission>(142);
        __b.AddComponentParameter(143, "Code", "Inventory.Edit");
        __b.AddAttribute(144, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(145, "button");
            c.AddAttribute(146, "type", "button");
            c.AddAttribute(147, "class", "mx-button-secondary");
            c.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/inventory")));
            c.AddMarkupContent(149, "\n                إضافة منتج\n            ");
            c.CloseElement();
        }));
        __b.CloseComponent();
        __b.AddMarkupContent(150, "\n        ");

        __b.OpenComponent<RequirePermission>(151);
        __b.AddComponentParameter(152, "Code", "Treasury.Edit");
        __b.AddAttribute(153, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(154, "button");
            c.AddAttribute(155, "type", "button");
            c.AddAttribute(156, "class", "mx-button-secondary");
            c.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/expenses")));
            c.AddMarkupContent(158, "\n                إضافة مصروف\n            ");
            c.CloseElement();
        }));
        __b.CloseComponent();
        __b.AddMarkupContent(159, "\n        ");

        __b.OpenElement(160, "button");
        __b.AddAttribute(161, "type", "button");
        __b.AddAttribute(162, "class", "mx-button-secondary");
        __b.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/reports")));
        __b.AddMarkupContent(164, "\n            مركز التقارير\n        ");
        __b.CloseElement();
        __b.CloseElement();
    }

    /// <summary>
    /// The first load happens here. The refresh button calls the same method, so both paths share
    /// the same order of calls and the same re-render.
    /// </summary>
    protected override async Task OnInitializedAsync()
        => await ReloadAsync();

    private async Task ReloadAsync()
    {
        // The snapshot is awaited before the alerts, so a failure in GetSnapshotAsync leaves the
        // old alerts in place and skips StateHasChanged. Both values are replaced together only
        // when both calls succeed.
        _snapshot = await DashSvc.GetSnapshotAsync();
        _alerts   = await DashSvc.GetAlertsAsync();
        // An explicit re-render is needed here. When this runs from OnInitializedAsync, the
        // component has already rendered once with a null snapshot, the loading state.
        StateHasChanged();
    }

    private string Greeting()
    {
        // The greeting uses the machine's local hour. Hours 5 to 11 get the morning phrase, and
        // every other hour falls to the later arms.
        var h = DateTime.Now.Hour;
        return h switch
        {
            < 12 and >= 5 => "صباح الخير",
            < 17          => "مساء الخير",
            _             => "مساء الخير"
        };
    }

    // ── Compact KPI card ──
    private RenderFragment KpiCard(string label, SalesKpi k, bool gold = false)
        => __b =>
        {
            __b.OpenElement(0, "div");
            __b.AddAttribute(1, "class", "mx-card");
            // Only the gold variant gets a background and border. The plain card passes an empty
            // style.
            __b.AddAttribute(2, "style", gold
                ? "background: linear-gradient(135deg, rgba(212,175,55,0.12), rgba(212,175,55,0.02)); border: 1px solid rgba(212,175,55,0.3);"
                : "");
            __b.OpenElement(3, "div");
            __b.AddAttribute(4, "style", "color: var(--mx-steel-400); font-size: 12px;");
            __b.AddContent(5, label);
            __b.CloseElement();
            __b.AddMarkupContent(6, "\n            ");
            __b.OpenElement(7, "div");
            __b.AddAttribute(8, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700;\n                        color: " + (gold ? "var(--mx-gold-500)" : "inherit") + ";");
            __b.AddContent(9, k.Total.Amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture));
            __b.AddMarkupContent(10, "\n                ");
            __b.OpenElement(11, "span");
            __b.AddAttribute(12, "style", "font-size: 11px; color: var(--mx-steel-300);");
            __b.AddContent(13, k.Total.CurrencyCode);
            __b.CloseElement();
            __b.CloseElement();
            __b.AddMarkupContent(14, "\n            ");
            __b.OpenElement(15, "div");
            __b.AddAttribute(16, "style", "font-size: 11px; color: var(--mx-steel-500); margin-top: 4px;");
            __b.AddContent(17, k.InvoiceCount);
            __b.AddMarkupContent(18, " فاتورة · ");
            __b.AddContent(19, k.CustomerCount);
            __b.AddMarkupContent(20, " عميل\n");
            // The change badge appears only when a comparison value exists. Zero counts as an
            // increase and shows an up arrow, and the sign lives in the arrow while the number
            // shows the absolute value. For example, −4.25 renders as "↓ 4.3".
            if (k.PercentChange != null)
            {
                __b.OpenElement(21, "span");
                __b.AddAttribute(22, "style", "color: " + (k.PercentChange >= 0 ? "var(--mx-success)" : "var(--mx-danger)") + "; margin-inline-start: 6px;");
                __b.AddContent(23, k.PercentChange >= 0 ? "↑" : "↓");
                __b.AddContent(24, " ");
                __b.AddContent(25, Math.Abs(k.PercentChange.Value).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
                __b.AddMarkupContent(26, "%\n                    ");
                __b.CloseElement();
            }
            __b.CloseElement();
            __b.CloseElement();
        };

    private RenderFragment RenderHourlyChart(decimal[] hours, string currency)
        => __b =>
        {
            // The hours array must be non-empty, because Max throws on an empty sequence. The loop
            // below also reads indexes 0 to 23, so the array needs at least 24 entries. When all
            // hours are zero or negative, the chart is replaced with a "no sales yet" message.
            var max = hours.Max();
            if (max <= 0)
            {
                __b.AddMarkupContent(0, "<div style=\"color: var(--mx-steel-500); font-size: 12px; padding: 24px 0;\">لا توجد مبيعات اليوم بعد.</div>");
                return;
            }
            var currentHour = DateTime.Now.Hour;
            __b.OpenElement(1, "div");
            __b.AddAttribute(2, "style", "display:flex; align-items:flex-end; height: 120px; gap: 2px; padding: 8px 0;");
            for (int h = 0; h < 24; h++)
            {
                // Each bar's height is relative to the busiest hour, not to the day's total. For
                // example, with a max of 500, an hour with 125 gets 125 / 500 × 100 = 25%, and the
                // busiest hour gets 100%.
                var pct = max > 0 ? (hours[h] / max * 100m) : 0m;
                // The current local hour is highlighted in gold. The highlight follows the machine
                // clock at render time, not the time the snapshot was taken.
                var color = h == currentHour ? "var(--mx-gold-500)" : "var(--mx-steel-300)";
                // Hours with no sales get an empty amount in the tooltip, so only the hour and
                // currency show.
                var amount = hours[h] > 0 ? hours[h].ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "";
                __b.OpenElement(3, "div");
                __b.AddAttribute(4, "style", "flex:1; display:flex; flex-direction:column; justify-content:flex-end; align-items:center;");
                __b.OpenElement(5, "div");
                __b.AddAttribute(6, "title", $"{h}:00 — {amount} {currency}");
                // The percentage is formatted with the invariant culture so CSS always receives a
                // dot as the decimal separator. A culture that uses commas would produce an
                // invalid height. min-height keeps zero-sale hours visible as a 1px stub.
                __b.AddAttribute(7, "style", "width: 100%; height: " + pct.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%; background: " + color + ";\n                                border-radius: 2px 2px 0 0; min-height: 1px;");
                __b.CloseElement();
                __b.CloseElement();
            }
            __b.CloseElement();
            __b.AddMarkupContent(8, "\n        ");
            // The axis labels are fixed text spread across the row, not computed from the bars, so
            // they only line up with a 24-bar chart.
            __b.AddMarkupContent(9, "<div style=\"display:flex; justify-content:space-between; font-size: 10px; color: var(--mx-steel-500);\"><span>0</span><span>6</span><span>12</span><span>18</span><span>23</span></div>");
        };

    private RenderFragment RenderMethodBreakdown(Dictionary<RalteRel.Shared.Enums.PaymentMethod, decimal> data, string currency)
        => __b =>
        {
            // A zero or negative total shows a dash instead of bars. This also keeps the division
            // below from dividing by zero.
            var total = data.Values.Sum();
            if (total <= 0)
            {
                __b.AddMarkupContent(0, "<div style=\"color: var(--mx-steel-500); font-size: 12px; padding: 24px 0;\">—</div>");
                return;
            }
            // Methods are listed from highest to lowest amount. Ties keep the dictionary's own
            // order.
            foreach (var kv in data.OrderByDescending(x => x.Value))
            {
                // Each share is that method's part of today's total. For example, cash 300 out of
                // 400 gives 75%, rendered as a bar width of "75%".
                var pct = kv.Value / total * 100m;
                __b.OpenElement(1, "div");
                __b.AddAttribute(2, "style", "margin-bottom: 8px;");
                __b.OpenElement(3, "div");
                __b.AddAttribute(4, "style", "display:flex; justify-content:space-between; font-size: 12px;");
                __b.OpenElement(5, "span");
                __b.AddContent(6, MethodLabel(kv.Key));
                __b.CloseElement();
                __b.AddMarkupContent(7, "\n                    ");
                __b.OpenElement(8, "span");
                __b.AddAttribute(9, "style", "font-family: var(--mx-font-num);");
                __b.AddContent(10, kv.Value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture));
                __b.CloseElement();
                __b.CloseElement();
                __b.AddMarkupContent(11, "\n                ");
                __b.OpenElement(12, "div");
                __b.AddAttribute(13, "style", "background: rgba(255,255,255,0.05); height: 6px; border-radius: 3px; overflow:hidden;");
                __b.OpenElement(14, "div");
                __b.AddAttribute(15, "style", "background: var(--mx-gold-500); height: 100%; width: " + pct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%;");
                __b.CloseElement();
                __b.CloseElement();
                __b.CloseElement();
            }
        };

    /// <summary>
    /// Any payment method without an Arabic label falls back to its enum name, so new methods still
    /// show something readable.
    /// </summary>
    private static string MethodLabel(RalteRel.Shared.Enums.PaymentMethod m) => m switch
    {
        RalteRel.Shared.Enums.PaymentMethod.Cash           => "نقدي",
        RalteRel.Shared.Enums.PaymentMethod.Card           => "بطاقة",
        RalteRel.Shared.Enums.PaymentMethod.BankTransfer   => "تحويل",
        RalteRel.Shared.Enums.PaymentMethod.Credit         => "آجل",
        _                                                => m.ToString()
    };

    /// <summary>
    /// Severities other than Warning and Danger all use the same blue styling.
    /// </summary>
    private static (string color, string bg) AlertColor(AlertSeverity s) => s switch
    {
        AlertSeverity.Warning  => ("var(--mx-warning)", "rgba(212,175,55,0.1)"),
        AlertSeverity.Danger => ("var(--mx-danger)",  "rgba(176,42,55,0.1)"),
        _                      => ("#87CEEB",            "rgba(70,130,180,0.1)")
    };
}
