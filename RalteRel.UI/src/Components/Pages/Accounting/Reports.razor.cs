/*
 * Renders the accounting reports page as three tabs (trial balance, income statement and balance
 * sheet) behind a RequirePermission check on the Reports.View code. Initialization and every tab
 * click go through Switch, which records the chosen view, raises the loading flag, fetches only
 * that view's report from IAccountingReports and stores it in its own field. RenderPage then draws
 * the header and tab buttons. Below them it shows either the loading message or the body for the
 * current view, provided that view's report field is filled. The income statement and balance
 * sheet bodies are composed from the shared ReportLine, ReportTotal and RenderGroup fragments.
 */
using System.Globalization;
using RalteRel.Accounting.Reports;
using RalteRel.Core.ValueObjects;
using RalteRel.UI.Components.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RalteRel.UI.Components.Pages.Accounting;

/// <summary>Accounting reports — Trial Balance / Income Statement / Balance Sheet tabs.</summary>
[Route("/accounting/reports")]
public class Reports : ComponentBase
{
    /// <summary>
    /// Report source. Every tab switch calls it again, so stored reports are refreshed instead of
    /// reused.
    /// </summary>
    [Inject] private IAccountingReports ReportSvc { get; set; } = default!;

    /// <summary>
    /// Current tab key: tb, is or bs. It starts at tb to match the report that OnInitializedAsync
    /// loads.
    /// </summary>
    private string _view = "tb";
    /// <summary>
    /// Starts true so that the first render, which can happen before OnInitializedAsync finishes,
    /// shows the loading message instead of an empty body.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// One field per report. Each stays null until its tab has been loaded once, and RenderPage
    /// draws no body for a view whose report is still null.
    /// </summary>
    private TrialBalance?    _trial;
    private IncomeStatement? _income;
    private BalanceSheet?    _balance;

    /// <summary>
    /// Numbers and dates are formatted with the invariant culture, so digits, separators and date
    /// order do not follow the current culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "التقارير المحاسبية — مدير إكس")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        // The page content is passed as ChildContent to RequirePermission, so RenderPage's output
        // appears only where that component chooses to render it for the Reports.View code.
        builder.OpenComponent<RequirePermission>(4);
        builder.AddComponentParameter(5, "Code", "Reports.View");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder b)
    {
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "mx-page-header");
        b.AddMarkupContent(9, "<div><h1 class=\"mx-page-title\">التقارير المحاسبية</h1>\n            <p style=\"color: var(--mx-steel-300); margin: 6px 0 0 0; font-size: 13px;\">\n                ميزان المراجعة، قائمة الدخل، والميزانية العمومية.\n            </p></div>\n        ");
        b.OpenElement(10, "div");
        b.AddAttribute(11, "style", "display:flex; gap: 8px;");
        // TabButton uses sequence numbers seq through seq+4. This is why successive tabs start six
        // apart (12, 18, 24), with a text node between them.
        TabButton(b, 12, "tb", "ميزان المراجعة");
        b.AddMarkupContent(17, "\n            ");
        TabButton(b, 18, "is", "قائمة الدخل");
        b.AddMarkupContent(23, "\n            ");
        TabButton(b, 24, "bs", "الميزانية");
        b.CloseElement();
        b.CloseElement();

        // While a fetch is pending, only the header and tabs are drawn, followed by the loading
        // message.
        if (_loading)
        {
            b.AddMarkupContent(29, "<div class=\"mx-empty\">جاري التحميل…</div>");
            return;
        }

        // A view renders only when its key matches and its report is present. An unknown key or a
        // null report leaves the area below the tabs empty.
        if (_view == "tb" && _trial is not null)
        {
            RenderTrialBalance(b, _trial);
            return;
        }

        if (_view == "is" && _income is not null)
        {
            RenderIncomeStatement(b, _income);
            return;
        }

        if (_view == "bs" && _balance is not null)
        {
            RenderBalanceSheet(b, _balance);
        }
    }

    private void TabButton(RenderTreeBuilder b, int seq, string view, string label)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "type", "button");
        // Only the button whose key equals _view gets the active class. The others keep just the
        // base class plus a trailing space.
        b.AddAttribute(seq + 2, "class", "mx-quick-filter " + (_view == view ? "active" : ""));
        // The callback is created with this component as receiver, so Blazor re-renders it when
        // Switch yields at its await and again when it completes. That is how the loading message
        // appears first and the report afterwards.
        b.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Switch(view)));
        b.AddMarkupContent(seq + 4, label);
        b.CloseElement();
    }

    private static void RenderTrialBalance(RenderTreeBuilder b, TrialBalance tb)
    {
        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "mx-card");

        b.OpenElement(32, "div");
        b.AddAttribute(33, "class", "mx-card-title");
        b.AddAttribute(34, "style", "display:flex; justify-content:space-between;");
        b.OpenElement(35, "span");
        b.AddMarkupContent(36, "ميزان المراجعة كما في ");
        b.AddContent(37, tb.AsOf.ToString("yyyy-MM-dd", Inv));
        b.CloseElement();
        b.AddMarkupContent(38, "\n                ");
        b.OpenElement(39, "span");
        // The badge's colour and text both come from IsBalanced: success colour with a check mark
        // when true, danger colour with a cross otherwise.
        b.AddAttribute(40, "style", "font-size: 12px; color: " + (tb.IsBalanced ? "var(--mx-success)" : "var(--mx-danger)") + ";");
        b.AddContent(41, tb.IsBalanced ? "متوازن ✓" : "غير متوازن ✗");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(42, "\n            ");

        b.OpenElement(43, "div");
        b.AddAttribute(44, "style", "overflow:auto;");
        b.OpenElement(45, "table");
        b.AddAttribute(46, "class", "mx-table");
        b.AddMarkupContent(47, "<thead><tr><th>الرمز</th>\n                            <th>الحساب</th>\n                            <th class=\"mx-num\">مدين</th>\n                            <th class=\"mx-num\">دائن</th></tr></thead>\n                    ");
        b.OpenElement(48, "tbody");
        // Every row reuses sequence numbers 49 to 63, and each iteration emits a new tr at the
        // same positions in the tree.
        foreach (var row in tb.Rows)
        {
            b.OpenElement(49, "tr");
            b.OpenElement(50, "td");
            b.AddAttribute(51, "style", "font-family: var(--mx-font-mono); font-size: 12px;");
            b.AddContent(52, row.Code);
            b.CloseElement();
            b.AddMarkupContent(53, "\n                                ");
            b.OpenElement(54, "td");
            b.AddContent(55, row.NameAr);
            b.CloseElement();
            b.AddMarkupContent(56, "\n                                ");
            b.OpenElement(57, "td");
            b.AddAttribute(58, "class", "mx-num");
            // Only amounts above zero are printed; zero or negative shows a dash. N2 with the
            // invariant culture turns 1234.5 into 1,234.50.
            b.AddContent(59, row.Debit.Amount > 0m ? row.Debit.Amount.ToString("N2", Inv) : "—");
            b.CloseElement();
            b.AddMarkupContent(60, "\n                                ");
            b.OpenElement(61, "td");
            b.AddAttribute(62, "class", "mx-num");
            b.AddContent(63, row.Credit.Amount > 0m ? row.Credit.Amount.ToString("N2", Inv) : "—");
            b.CloseElement();
            b.CloseElement();
        }
        // The totals row spans the code and name columns and prints TotalDebit and TotalCredit
        // even when they are zero, unlike the row cells.
        b.OpenElement(64, "tr");
        b.AddAttribute(65, "style", "font-weight: 700; background: rgba(212,175,55,0.1);");
        b.AddMarkupContent(66, "<td colspan=\"2\">الإجمالي</td>\n                            ");
        b.OpenElement(67, "td");
        b.AddAttribute(68, "class", "mx-num");
        b.AddContent(69, tb.TotalDebit.Amount.ToString("N2", Inv));
        b.CloseElement();
        b.AddMarkupContent(70, "\n                            ");
        b.OpenElement(71, "td");
        b.AddAttribute(72, "class", "mx-num");
        b.AddContent(73, tb.TotalCredit.Amount.ToString("N2", Inv));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderIncomeStatement(RenderTreeBuilder b, IncomeStatement inc)
    {
        b.OpenElement(74, "div");
        b.AddAttribute(75, "class", "mx-card");
        b.OpenElement(76, "div");
        b.AddAttribute(77, "class", "mx-card-title");
        b.AddMarkupContent(78, "قائمة الدخل — ");
        // AddContent renders the range through its ToString.
        b.AddContent(79, inc.Range);
        b.CloseElement();
        b.AddMarkupContent(80, "\n\n            ");

        b.AddMarkupContent(81, "<h3 style=\"font-size: 14px; color: var(--mx-gold-500);\">الإيرادات</h3>");
        // Revenue lines render normally. Contra revenue lines are greyed and prefixed with a
        // minus, and NetSales follows as a plain total.
        foreach (var line in inc.Revenues)
            b.AddContent(82, ReportLine(line, false));
        foreach (var line in inc.ContraRevenues)
            b.AddContent(83, ReportLine(line, true));
        b.AddContent(84, ReportTotal("صافي المبيعات", inc.NetSales));
        b.AddMarkupContent(85, "\n\n            ");

        b.AddMarkupContent(86, "<h3 style=\"font-size: 14px; color: var(--mx-gold-500); margin-top: 16px;\">تكلفة البضاعة المباعة</h3>\n            ");
        // Cost of goods sold appears only as a single total labelled COGS, with no per-account
        // lines.
        b.AddContent(87, ReportTotal("COGS", inc.Cogs));
        b.AddMarkupContent(88, "\n\n            ");

        // Gross profit and the net result use emphasis, which gives them the gold border, bold
        // weight and larger font from ReportTotal.
        b.AddContent(89, ReportTotal("مجمل الربح", inc.GrossProfit, true));
        b.AddMarkupContent(90, "\n\n            ");

        b.AddMarkupContent(91, "<h3 style=\"font-size: 14px; color: var(--mx-gold-500); margin-top: 16px;\">المصروفات التشغيلية</h3>");
        foreach (var line in inc.Expenses)
            b.AddContent(92, ReportLine(line, false));
        b.AddContent(93, ReportTotal("إجمالي المصروفات", inc.OperatingExpenses));
        b.AddMarkupContent(94, "\n\n            ");

        // The label switches to the loss wording only when NetIncome is below zero, so zero counts
        // as profit. The amount is printed with its own sign, so a loss of 500 shows -500.00.
        b.AddContent(95, ReportTotal(inc.NetIncome.Amount >= 0m ? "صافي الربح" : "صافي الخسارة", inc.NetIncome, true));
        b.CloseElement();
    }

    private void RenderBalanceSheet(RenderTreeBuilder b, BalanceSheet bs)
    {
        b.OpenElement(96, "div");
        b.AddAttribute(97, "class", "mx-card");
        b.OpenElement(98, "div");
        b.AddAttribute(99, "class", "mx-card-title");
        b.AddAttribute(100, "style", "display:flex; justify-content:space-between;");
        b.OpenElement(101, "span");
        b.AddMarkupContent(102, "الميزانية العمومية كما في ");
        b.AddContent(103, bs.AsOf.ToString("yyyy-MM-dd", Inv));
        b.CloseElement();
        b.AddMarkupContent(104, "\n                ");
        b.OpenElement(105, "span");
        b.AddAttribute(106, "style", "font-size: 12px; color: " + (bs.IsBalanced ? "var(--mx-success)" : "var(--mx-danger)") + ";");
        b.AddContent(107, bs.IsBalanced ? "متوازنة ✓" : "غير متوازنة ✗");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(108, "\n\n            ");

        // Assets, liabilities and equity each render through RenderGroup as a heading, their items
        // and a group total.
        b.AddContent(109, RenderGroup(bs.Assets));
        b.AddMarkupContent(110, "\n            ");
        b.AddContent(111, RenderGroup(bs.Liabilities));
        b.AddMarkupContent(112, "\n            ");
        b.AddContent(113, RenderGroup(bs.Equity));
        b.AddMarkupContent(114, "\n\n            ");

        // The two grand totals are emphasised and come last. The badge at the top reflects
        // IsBalanced and does not compare these two values here.
        b.AddContent(115, ReportTotal("إجمالي الأصول", bs.Assets.Total, true));
        b.AddMarkupContent(116, "\n            ");
        b.AddContent(117, ReportTotal("إجمالي الخصوم وحقوق الملكية", bs.TotalLiabilitiesAndEquity, true));
        b.CloseElement();
    }

    /// <summary>
    /// The initial load takes the same path as a tab click, so the trial balance tab starts
    /// selected and fetched.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Switch("tb");

    private async Task Switch(string view)
    {
        _view = view;
        _loading = true;
        // The trial balance and balance sheet are taken as of today's date, while the income
        // statement covers DateRange.ThisMonth().
        var today = DateOnly.FromDateTime(DateTime.Today);
        // An unrecognised view key fetches nothing and only clears the loading flag.
        switch (view)
        {
            case "tb":
                _trial = await ReportSvc.GetTrialBalanceAsync(today);
                break;
            case "is":
                _income = await ReportSvc.GetIncomeStatementAsync(DateRange.ThisMonth());
                break;
            case "bs":
                _balance = await ReportSvc.GetBalanceSheetAsync(today);
                break;
        }
        _loading = false;
    }

    /// <summary>
    /// Builds one code, name and amount row for an income or balance-sheet line. Its sequence
    /// numbers belong to the fragment's own region, so reusing this fragment for every line does
    /// not clash with the caller's numbering.
    /// </summary>
    private RenderFragment ReportLine(IncomeLine l, bool contra) => b =>
    {
        b.OpenElement(118, "div");
        b.AddAttribute(119, "style", "display:flex; justify-content:space-between; padding: 4px 0;\n                    border-bottom: 1px dashed rgba(255,255,255,0.05);\n                    color: " + (contra ? "var(--mx-steel-500)" : "inherit") + ";");
        b.OpenElement(120, "span");
        b.OpenElement(121, "span");
        b.AddAttribute(122, "style", "font-family: var(--mx-font-mono); font-size: 12px; color: var(--mx-steel-500);");
        b.AddContent(123, l.Code);
        b.CloseElement();
        b.AddContent(124, " ");
        b.AddContent(125, l.NameAr);
        b.CloseElement();
        b.AddMarkupContent(126, "\n            ");
        b.OpenElement(127, "span");
        b.AddAttribute(128, "style", "font-family: var(--mx-font-num);");
        // Contra lines get a literal minus before the formatted amount, so 50 prints as -50.00.
        b.AddContent(129, contra ? "-" : "");
        b.AddContent(130, l.Amount.Amount.ToString("N2", Inv));
        b.CloseElement();
        b.CloseElement();
    };

    /// <summary>
    /// Builds a total row. Emphasis switches the border, weight (700 vs 500), size (16px vs 14px)
    /// and gold colour, and the Money currency code is appended in a smaller, muted span.
    /// </summary>
    private RenderFragment ReportTotal(string label, Money amount, bool emphasis = false) => b =>
    {
        b.OpenElement(131, "div");
        b.AddAttribute(132, "style", "display:flex; justify-content:space-between; padding: 8px 0;\n                    border-top: "
            + (emphasis ? "2px solid var(--mx-gold-500)" : "1px solid rgba(255,255,255,0.1)")
            + ";\n                    font-weight: " + (emphasis ? 700 : 500).ToString()
            + ";\n                    font-size: " + (emphasis ? "16px" : "14px")
            + ";\n                    color: " + (emphasis ? "var(--mx-gold-500)" : "inherit") + ";");
        b.OpenElement(133, "span");
        b.AddContent(134, label);
        b.CloseElement();
        b.AddMarkupContent(135, "\n            ");
        b.OpenElement(136, "span");
        b.AddAttribute(137, "style", "font-family: var(--mx-font-num);");
        b.AddContent(138, amount.Amount.ToString("N2", Inv));
        b.AddMarkupContent(139, "\n                ");
        b.OpenElement(140, "span");
        b.AddAttribute(141, "style", "font-size: 11px; color: var(--mx-steel-400);");
        b.AddContent(142, amount.CurrencyCode);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    };

    /// <summary>
    /// The group heading uses TitleAr and the items render as non-contra ReportLines. The total's
    /// label is a total prefix joined to the same title, and its amount is g.Total.
    /// </summary>
    private RenderFragment RenderGroup(BalanceSheetGroup g) => b =>
    {
        b.OpenElement(143, "h3");
        b.AddAttribute(144, "style", "font-size: 14px; color: var(--mx-gold-500); margin-top: 16px;");
        b.AddContent(145, g.TitleAr);
        b.CloseElement();
        foreach (var i in g.Items)
            b.AddContent(146, ReportLine(i, false));
        b.AddContent(147, ReportTotal("إجمالي " + g.TitleAr, g.Total));
    };
}
