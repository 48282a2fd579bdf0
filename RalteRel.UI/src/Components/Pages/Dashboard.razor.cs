/*
 * Renders the /dashboard page entirely in C# through BuildRenderTree: a greeting header with a
 * refresh button, any alerts, then KPI cards, an hourly sales chart, a payment-method breakdown,
 * three short lists and quick-action buttons. Data comes from IDashboardService, whose two calls
 * ReloadAsync makes on initialization and on each refresh click, storing a DashboardSnapshot and
 * an alert list in fields that every render reads. Until the snapshot arrives, the page shows only
 * the header, any alerts and a loading message. Helper methods return RenderFragment delegates for
 * the cards and charts, so each builds its own subtree with its own sequence numbers.
 */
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

    /// <summary>
    /// Null until the first ReloadAsync call completes; BuildRenderTree treats null as "still
    /// loading" and stops after the alerts section.
    /// </summary>
    private DashboardSnapshot? _snapshot;
    /// <summary>
    /// Starts as an empty list, so the alerts block is skipped on the first render instead of
    /// failing on a null list.
    /// </summary>
    private List<DashboardAlert> _alerts = [];

    /// <summary>
    /// Sequence numbers passed to the builder must stay fixed for each source position, because
    /// Blazor compares them between renders to match old and new frames; numbers repeat inside
    /// loops on purpose, and a new element should get a fresh number rather than reuse or shift
    /// existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle receives the title text as its ChildContent fragment; that fragment has its
        // own sequence space, so its number 2 does not clash with the outer builder.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(2, "الرئيسية — مدير إكس")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        // ── Header ──
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mx-page-header");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddAttribute(8, "class", "mx-page-title");
        // Greeting picks the greeting from the current hour, and the user's display name is
        // appended after the separator.
        builder.AddContent(9, Greeting());
        builder.AddMarkupContent(10, "، ");
        // Falls back to Username when FullName is null, so the heading always shows some identity.
        builder.AddContent(11, Session.FullName ?? Session.Username);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "color: var(--mx-steel-300); font-size: 13px; margin-top: 6px;");
        // Formats the local date with the ar-EG culture, so the weekday and month names come out
        // in that culture's language in the order given by the pattern: weekday, year, month, day.
        builder.AddContent(15, DateTime.Today.ToString("dddd · yyyy MMMM d", CultureInfo.GetCultureInfo("ar-EG")));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "mx-button-secondary");
        // Clicking the button runs the same ReloadAsync used at startup, replacing both the
        // snapshot and the alert list.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.AddMarkupContent(21, "↻ تحديث");
        builder.CloseElement();
        builder.CloseElement();

        // ── Alerts ──
        if (_alerts.Count > 0)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "style", "display:flex; flex-direction:column; gap: 8px; margin-bottom: 16px;");
            // One row per alert; AlertColor turns the severity into a text or border colour and a
            // background colour, which are spliced into the inline styles.
            foreach (var alert in _alerts)
            {
                var (color, bg) = AlertColor(alert.Severity);
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "style", "background: " + bg + "; border: 1px solid " + color + ";\n                        padding: 10px 14px; border-radius: var(--mx-radius-md);\n                        display:flex; justify-content:space-between; align-items:center;");
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "style", "color: " + color + "; font-size: 13px;");
                builder.AddMarkupContent(28, "⚠ ");
                builder.AddContent(29, alert.Title);
                builder.CloseElement();
                // The "view" button is emitted only for alerts that carry an ActionUrl, so alerts
                // without a target show just the title.
                if (alert.ActionUrl != null)
                {
                    builder.OpenElement(30, "button");
                    builder.AddAttribute(31, "type", "button");
                    builder.AddAttribute(32, "class", "mx-button-secondary");
                    builder.AddAttribute(33, "style", "font-size: 12px; padding: 4px 10px;");
                    // The lambda captures this iteration's alert, since each foreach iteration
                    // gets its own variable, so every button navigates to its own alert's URL.
                    builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(alert.ActionUrl)));
                    builder.AddMarkupContent(35, "عرض");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Early return: while the snapshot is null only the header, alerts and the loading
        // placeholder render; none of the KPI, chart, list or quick-action sections appear.
        if (_snapshot is null)
        {
            builder.AddMarkupContent(36, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        var s = _snapshot;
        // Invariant culture keeps numbers as "1,234.50" for 1234.5 with N2, whatever the thread
        // culture is, so figures stay in Western digits and separators next to the Arabic labels.
        var inv = CultureInfo.InvariantCulture;

        // ── KPI row ──
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(220px, 1fr)); gap: 12px; margin-bottom: 16px;");
        // Only today's sales card passes true, which gives it the gold gradient and gold total;
        // the week card uses the plain style.
        builder.AddContent(39, KpiCard("مبيعات اليوم", s.TodaySales, true));
        builder.AddMarkupContent(40, "\n        ");
        builder.AddContent(41, KpiCard("مبيعات الأسبوع", s.WeekSales, false));
        builder.AddMarkupContent(42, "\n        ");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "mx-card");
        builder.AddMarkupContent(45, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">النقدية في الصندوق</div>\n            ");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700;");
        // Cash on hand is shown as the amount with two decimals followed by its own currency code
        // in a smaller span.
        builder.AddContent(48, s.CashOnHand.Amount.ToString("N2", inv));
        builder.AddMarkupContent(49, "\n                ");
        builder.OpenElement(50, "span");
        builder.AddAttribute(51, "style", "font-size: 11px; color: var(--mx-steel-300);");
        builder.AddContent(52, s.CashOnHand.CurrencyCode);
        builder.CloseElement();
        builder.CloseElement();
        // OpenShiftHours is nullable; the shift line is rendered only when it has a value, and the
        // pattern binds that value to shiftHours.
        if (s.OpenShiftHours is int shiftHours)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "style", "font-size: 11px; color: var(--mx-steel-500); margin-top: 4px;");
            builder.AddMarkupContent(55, "\n                    وردية مفتوحة منذ ");
            builder.AddContent(56, shiftHours);
            builder.AddMarkupContent(57, " ساعة\n                ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n        ");

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "mx-card");
        builder.AddMarkupContent(61, "<div style=\"color: var(--mx-steel-400); font-size: 12px;\">قيمة المخزون</div>\n            ");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700;");
        // A null InventoryValue shows a dash instead of a number.
        builder.AddContent(64, s.InventoryValue?.Amount.ToString("N2", inv) ?? "—");
        builder.CloseElement();
        // The low-stock hint appears only for a positive count; zero hides it.
        if (s.LowStockCount > 0)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "style", "font-size: 11px; color: var(--mx-warning); margin-top: 4px;");
            builder.AddContent(67, s.LowStockCount);
            builder.AddMarkupContent(68, " تحت الحد\n                ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // ── Charts row ──
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "style", "display:grid; grid-template-columns: 2fr 1fr; gap: 16px; margin-bottom: 16px;");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "mx-card");
        builder.AddMarkupContent(73, "<div class=\"mx-card-title\">مبيعات اليوم بالساعة</div>\n            ");
        // The hourly chart and the method breakdown both receive the snapshot's single Currency
        // string, unlike the KPI cards, which read each total's own currency code.
        builder.AddContent(74, RenderHourlyChart(s.SalesByHourToday, s.Currency));
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n        ");
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "mx-card");
        builder.AddMarkupContent(78, "<div class=\"mx-card-title\">طرق الدفع اليوم</div>\n            ");
        builder.AddContent(79, RenderMethodBreakdown(s.SalesByMethodToday, s.Currency));
        builder.CloseElement();
        builder.CloseElement();

        // ── Lists row ──
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "style", "display:grid; grid-template-columns: repeat(auto-fit, minmax(280px, 1fr)); gap: 16px; margin-bottom: 16px;");

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "mx-card");
        builder.AddMarkupContent(84, "<div class=\"mx-card-title\" style=\"display:flex; justify-content:space-between;\"><span>الأكثر مبيعاً (الأسبوع)</span>\n                <a href=\"/reports/top-products\" style=\"font-size: 11px; color: var(--mx-gold-500);\">الكل ←</a></div>");
        // Each of the three list cards follows the same pattern: a header with a "see all" link to
        // a report page, then either an empty-state message or one row per entry.
        if (s.TopProducts.Count == 0)
        {
            builder.AddMarkupContent(85, "<div style=\"color: var(--mx-steel-500); font-size: 12px;\">لا توجد بيانات.</div>");
        }
        else
        {
            foreach (var p in s.TopProducts)
            {
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "style", "display:flex; justify-content:space-between; padding: 6px 0;\n                                border-bottom: 1px dashed rgba(255,255,255,0.05);");
                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "style", "font-size: 13px;");
                builder.AddContent(90, p.NameAr);
                builder.CloseElement();
                builder.AddMarkupContent(91, "\n                        ");
                builder.OpenElement(92, "span");
                builder.AddAttribute(93, "style", "font-family: var(--mx-font-num); font-size: 12px; color: var(--mx-gold-500);");
                builder.AddContent(94, p.Revenue.Amount.ToString("N2", inv));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n\n        ");

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "mx-card");
        builder.AddMarkupContent(98, "<div class=\"mx-card-title\" style=\"display:flex; justify-content:space-between;\"><span>تحت الحد الأدنى</span>\n                <a href=\"/reports/low-stock\" style=\"font-size: 11px; color: var(--mx-gold-500);\">الكل ←</a></div>");
        if (s.LowStockTop.Count == 0)
        {
            builder.AddMarkupContent(99, "<div style=\"color: var(--mx-steel-500); font-size: 12px;\">كل الأصناف متوفرة.</div>");
        }
        else
        {
            foreach (var item in s.LowStockTop)
            {
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "style", "display:flex; justify-content:space-between; padding: 6px 0;\n                                border-bottom: 1px dashed rgba(255,255,255,0.05);");
                builder.OpenElement(102, "span");
                builder.AddAttribute(103, "style", "font-size: 13px;");
                builder.AddContent(104, item.NameAr);
                builder.CloseElement();
                builder.AddMarkupContent(105, "\n                        ");
                builder.OpenElement(106, "span");
                // Quantities at or below zero are coloured as danger, positive ones still under
                // the minimum as warning.
                builder.AddAttribute(107, "style", "font-family: var(--mx-font-num); font-size: 12px;\n                                     color: " + (item.Quantity <= 0 ? "var(--mx-danger)" : "var(--mx-warning)") + ";");
                // "0.###" drops trailing zeros and keeps at most three decimals: 3 shows as "3",
                // 2.5 as "2.5", 1.23456 as "1.235"; the row then reads quantity / minimum level.
                builder.AddContent(108, item.Quantity.ToString("0.###", inv));
                builder.AddContent(109, " / ");
                builder.AddContent(110, item.MinLevel.ToString("0.###", inv));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n\n        ");

        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "mx-card");
        builder.AddMarkupContent(114, "<div class=\"mx-card-title\" style=\"display:flex; justify-content:space-between;\"><span>عملاء عليهم متأخرات</span>\n                <a href=\"/reports/ar-aging\" style=\"font-size: 11px; color: var(--mx-gold-500);\">الكل ←</a></div>");
        if (s.OverdueCustomers.Count == 0)
        {
            builder.AddMarkupContent(115, "<div style=\"color: var(--mx-steel-500); font-size: 12px;\">لا توجد متأخرات.</div>");
        }
        else
        {
            foreach (var c in s.OverdueCustomers)
            {
                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "style", "display:flex; justify-content:space-between; padding: 6px 0;\n                                border-bottom: 1px dashed rgba(255,255,255,0.05);");
                builder.OpenElement(118, "span");
                builder.AddAttribute(119, "style", "font-size: 13px;");
                builder.AddContent(120, c.NameAr);
                builder.CloseElement();
                builder.AddMarkupContent(121, "\n                        ");
                builder.OpenElement(122, "span");
                builder.AddAttribute(123, "style", "font-family: var(--mx-font-num); font-size: 12px; color: var(--mx-warning);");
                builder.AddContent(124, c.Balance.Amount.ToString("N2", inv));
                builder.AddMarkupContent(125, "\n                            ");
                builder.OpenElement(126, "span");
                builder.AddAttribute(127, "style", "color: var(--mx-steel-500); font-size: 10px;");
                builder.AddMarkupContent(128, "· ");
                // Each overdue row shows the balance followed by a muted span with the number of
                // days overdue.
                builder.AddContent(129, c.DaysOverdue);
                builder.AddMarkupContent(130, " يوم");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        // ── Quick actions ──
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "style", "display:flex; gap: 12px; flex-wrap:wrap; margin-bottom: 24px;");

        // The first three quick-action buttons are each passed as ChildContent to a
        // RequirePermission component with a permission code; the fourth, the reports button, is
        // added directly with no such wrapper.
        builder.OpenComponent<RequirePermission>(133);
        builder.AddComponentParameter(134, "Code", "Sales.Create");
        // The ChildContent lambda builds into its own builder c, so its sequence numbers belong to
        // that fragment.
        builder.AddAttribute(135, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(136, "button");
            c.AddAttribute(137, "type", "button");
            c.AddAttribute(138, "class", "mx-button-primary");
            c.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/pos")));
            c.AddMarkupContent(140, "\n                + بيع جديد\n            ");
            c.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(141, "\n        ");

        builder.OpenComponent<RequirePermission>(142);
        builder.AddComponentParameter(143, "Code", "Inventory.Edit");
        builder.AddAttribute(144, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(145, "button");
            c.AddAttribute(146, "type", "button");
            c.AddAttribute(147, "class", "mx-button-secondary");
            c.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/inventory")));
            c.AddMarkupContent(149, "\n                إضافة منتج\n            ");
            c.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(150, "\n        ");

        builder.OpenComponent<RequirePermission>(151);
        builder.AddComponentParameter(152, "Code", "Treasury.Edit");
        builder.AddAttribute(153, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(154, "button");
            c.AddAttribute(155, "type", "button");
            c.AddAttribute(156, "class", "mx-button-secondary");
            c.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/expenses")));
            c.AddMarkupContent(158, "\n                إضافة مصروف\n            ");
            c.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(159, "\n        ");

        builder.OpenElement(160, "button");
        builder.AddAttribute(161, "type", "button");
        builder.AddAttribute(162, "class", "mx-button-secondary");
        builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/reports")));
        builder.AddMarkupContent(164, "\n            مركز التقارير\n        ");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Awaiting ReloadAsync here means the first render shows the loading state and a later render
    /// shows the data once both service calls finish.
    /// </summary>
    protected override async Task OnInitializedAsync()
        => await ReloadAsync();

    /// <summary>
    /// The snapshot and alerts are fetched one after the other, not in parallel; if the first call
    /// throws, the second never runs and both fields keep their previous values. StateHasChanged
    /// queues a re-render so a refresh click shows the new data.
    /// </summary>
    private async Task ReloadAsync()
    {
        _snapshot = await DashSvc.GetSnapshotAsync();
        _alerts   = await DashSvc.GetAlertsAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Uses the local clock: hours 5 to 11 match the first arm; every other hour, including 0 to 4,
    /// gets the second string through one of the two remaining arms.
    /// </summary>
    private string Greeting()
    {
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
        => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mx-card");
            // When gold is false the style attribute gets an empty string, so the card relies only
            // on the mx-card class.
            builder.AddAttribute(2, "style", gold
                ? "background: linear-gradient(135deg, rgba(212,175,55,0.12), rgba(212,175,55,0.02)); border: 1px solid rgba(212,175,55,0.3);"
                : "");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "color: var(--mx-steel-400); font-size: 12px;");
            builder.AddContent(5, label);
            builder.CloseElement();
            builder.AddMarkupContent(6, "\n            ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "style", "font-family: var(--mx-font-num); font-size: 22px; font-weight: 700;\n                        color: " + (gold ? "var(--mx-gold-500)" : "inherit") + ";");
            builder.AddContent(9, k.Total.Amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture));
            builder.AddMarkupContent(10, "\n                ");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "style", "font-size: 11px; color: var(--mx-steel-300);");
            builder.AddContent(13, k.Total.CurrencyCode);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n            ");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "style", "font-size: 11px; color: var(--mx-steel-500); margin-top: 4px;");
            builder.AddContent(17, k.InvoiceCount);
            builder.AddMarkupContent(18, " فاتورة · ");
            builder.AddContent(19, k.CustomerCount);
            builder.AddMarkupContent(20, " عميل\n");
            // The trend part renders only when PercentChange has a value; its sign picks the
            // colour and arrow, and the magnitude is shown with one decimal, so -12.34 renders as
            // a red "↓ 12.3%".
            if (k.PercentChange != null)
            {
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "style", "color: " + (k.PercentChange >= 0 ? "var(--mx-success)" : "var(--mx-danger)") + "; margin-inline-start: 6px;");
                builder.AddContent(23, k.PercentChange >= 0 ? "↑" : "↓");
                builder.AddContent(24, " ");
                builder.AddContent(25, Math.Abs(k.PercentChange.Value).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
                builder.AddMarkupContent(26, "%\n                    ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        };

    /// <summary>
    /// Draws 24 bar columns scaled against the busiest hour; the loop reads hours[0] to hours[23],
    /// so the array must have at least 24 entries.
    /// </summary>
    private RenderFragment RenderHourlyChart(decimal[] hours, string currency)
        => builder =>
        {
            // A maximum of zero or less means no sales so far, and an empty-state message replaces
            // the whole chart.
            var max = hours.Max();
            if (max <= 0)
            {
                builder.AddMarkupContent(0, "<div style=\"color: var(--mx-steel-500); font-size: 12px; padding: 24px 0;\">لا توجد مبيعات اليوم بعد.</div>");
                return;
            }
            var currentHour = DateTime.Now.Hour;
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "style", "display:flex; align-items:flex-end; height: 120px; gap: 2px; padding: 8px 0;");
            for (int h = 0; h < 24; h++)
            {
                // Each bar's height is its share of the maximum: with max 500 and 125 in an hour,
                // pct is 25.00 and the style gets "height: 25.00%", while the peak hour gets 100%.
                var pct = max > 0 ? (hours[h] / max * 100m) : 0m;
                // The bar for the current local hour is drawn in gold, the rest in steel.
                var color = h == currentHour ? "var(--mx-gold-500)" : "var(--mx-steel-300)";
                // Hours with no sales get an empty amount in the tooltip; min-height 1px in the
                // style below still leaves a visible sliver for them.
                var amount = hours[h] > 0 ? hours[h].ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "";
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "style", "flex:1; display:flex; flex-direction:column; justify-content:flex-end; align-items:center;");
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "title", $"{h}:00 — {amount} {currency}");
                builder.AddAttribute(7, "style", "width: 100%; height: " + pct.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%; background: " + color + ";\n                                border-radius: 2px 2px 0 0; min-height: 1px;");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n        ");
            // The axis labels are fixed text at 0, 6, 12, 18 and 23, spread across the width
            // rather than positioned under specific bars.
            builder.AddMarkupContent(9, "<div style=\"display:flex; justify-content:space-between; font-size: 10px; color: var(--mx-steel-500);\"><span>0</span><span>6</span><span>12</span><span>18</span><span>23</span></div>");
        };

    /// <summary>
    /// Lists each payment method with its amount and a bar whose width is that method's share of
    /// the day's total, largest first.
    /// </summary>
    private RenderFragment RenderMethodBreakdown(Dictionary<RalteRel.Shared.Enums.PaymentMethod, decimal> data, string currency)
        => builder =>
        {
            var total = data.Values.Sum();
            // A total of zero or less shows a dash and skips the rows, which also keeps the
            // percentage below from dividing by zero.
            if (total <= 0)
            {
                builder.AddMarkupContent(0, "<div style=\"color: var(--mx-steel-500); font-size: 12px; padding: 24px 0;\">—</div>");
                return;
            }
            foreach (var kv in data.OrderByDescending(x => x.Value))
            {
                // Shares are relative to the sum of all entries: Cash 300 and Card 100 give a
                // total of 400, so widths of "75%" and "25%"; "0.##" drops trailing zeros.
                var pct = kv.Value / total * 100m;
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "style", "margin-bottom: 8px;");
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "style", "display:flex; justify-content:space-between; font-size: 12px;");
                builder.OpenElement(5, "span");
                builder.AddContent(6, MethodLabel(kv.Key));
                builder.CloseElement();
                builder.AddMarkupContent(7, "\n                    ");
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "style", "font-family: var(--mx-font-num);");
                builder.AddContent(10, kv.Value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(11, "\n                ");
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "style", "background: rgba(255,255,255,0.05); height: 6px; border-radius: 3px; overflow:hidden;");
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "style", "background: var(--mx-gold-500); height: 100%; width: " + pct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%;");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        };

    /// <summary>
    /// The four named methods get fixed labels; any other PaymentMethod value falls back to its
    /// enum member name.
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
