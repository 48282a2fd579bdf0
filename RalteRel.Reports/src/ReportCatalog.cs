/*
 * Holds a fixed, in-memory list of available reports and groups it by category for display. Each
 * entry carries a slug, an Arabic display name, a description, a category label, a navigation URL
 * and a permission code. Every entry uses the same "Reports.View" code. The accounting statements
 * point to accounting pages, most selecting the view through a query string.
 */
namespace RalteRel.Reports;

/// <summary>يسرد كتالوج التقارير المتاحة.</summary>
public static class ReportCatalog
{
    /// <summary>
    /// The list order is significant: ByCategory keeps it, so entries appear in the order written
    /// here, within groups ordered by each category's first appearance.
    /// </summary>
    public static readonly IReadOnlyList<ReportInfo> All = new List<ReportInfo>
    {
        // === المبيعات ===
        new("daily-sales", "يومية المبيعات", "ملخص شامل لمبيعات اليوم: عدد، إجمالي، تفصيل بحسب طريقة الدفع.", "المبيعات", "/reports/daily-sales", "Reports.View"),
        new("top-products", "المنتجات الأكثر مبيعاً", "ترتيب المنتجات بالكمية والإيراد ضمن فترة محددة.", "المبيعات", "/reports/top-products", "Reports.View"),
        new("sales-by-cashier", "المبيعات بحسب الكاشير", "حصة كل كاشير من المبيعات وعدد الفواتير.", "المبيعات", "/reports/sales-by-cashier", "Reports.View"),
        // === المخزون ===
        new("stock-on-hand", "المخزون الحالي", "كمية وقيمة المخزون لكل منتج بحسب التكلفة الجارية.", "المخزون", "/reports/stock-on-hand", "Reports.View"),
        new("low-stock", "تحت الحد الأدنى", "المنتجات التي وصلت أو تجاوزت حد الإنذار.", "المخزون", "/reports/low-stock", "Reports.View"),
        // === العملاء والموردين والخزينة ===
        new("top-customers", "أفضل العملاء", "العملاء الأكثر شراءً ضمن الفترة.", "العملاء", "/reports/top-customers", "Reports.View"),
        new("ar-aging", "تقادم ذمم العملاء", "أعمار الديون المستحقة على العملاء بحسب آخر شراء.", "العملاء", "/reports/ar-aging", "Reports.View"),
        new("ap-aging", "تقادم ذمم الموردين", "أعمار الديون المستحقة لنا للموردين.", "الموردين", "/reports/ap-aging", "Reports.View"),
        new("expenses-by-category", "المصروفات بحسب التصنيف", "تفصيل المصروفات في فترة بحسب التصنيف.", "الخزينة", "/reports/expenses-by-category", "Reports.View"),
        // === القوائم المالية ===
        new("trial-balance", "ميزان المراجعة", "أرصدة كل الحسابات كما في تاريخ معين.", "المحاسبة", "/accounting/reports?view=tb", "Reports.View"),
        new("income-statement", "قائمة الدخل", "الإيرادات والمصروفات وصافي الربح/الخسارة.", "المحاسبة", "/accounting/reports?view=is", "Reports.View"),
        new("balance-sheet", "الميزانية العمومية", "الأصول والخصوم وحقوق الملكية كما في تاريخ معين.", "المحاسبة", "/accounting/reports?view=bs", "Reports.View"),
        new("journal", "دفتر اليومية", "كل القيود المرحّلة في الفترة.", "المحاسبة", "/accounting/journal", "Reports.View"),
    };

    /// <summary>
    /// A record, so two entries compare equal only when all six strings match.
    /// </summary>
    public sealed record ReportInfo(string Slug, string NameAr, string Description, string Category, string Url, string PermissionCode);

    /// <summary>
    /// GroupBy runs lazily on each enumeration and compares category strings exactly, giving six
    /// groups here, with suppliers and treasury one entry each.
    /// </summary>
    public static IEnumerable<IGrouping<string, ReportInfo>> ByCategory() => All.GroupBy(r => r.Category);
}
