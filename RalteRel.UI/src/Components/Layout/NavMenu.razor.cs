/*
 * Renders the sidebar navigation as NavLink components built from two fixed item tables, each item
 * showing a short text icon followed by a label. The second table, under an administration
 * caption, is rendered only when the current user has the "Users.Manage" permission, and this is
 * checked on each render. Items use NavLinkMatch.All for pages that are active only on their exact
 * route and Prefix for sections with sub-routes; this setting decides when NavLink marks an item
 * active.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using RalteRel.Business.Authentication;

namespace RalteRel.UI.Components.Layout;

public class NavMenu : ComponentBase
{
    /// <summary>
    /// Used only for the permission check that controls the admin section.
    /// </summary>
    [Inject] private CurrentUserService Session { get; set; } = null!;

    /// <summary>
    /// Inserted as raw HTML with AddMarkupContent.
    /// </summary>
    private const string AdminHeaderMarkup =
        "<div style=\"margin-top: 16px; padding-top: 12px; border-top: 1px solid var(--mx-navy-800); " +
        "font-size: 11px; color: var(--mx-steel-500); padding-inline: 12px; letter-spacing: 0.04em;\">\n" +
        "الإدارة\n</div>";

    /// <summary>
    /// Render order follows list order. "/pos" uses All, so on /pos/returns only the returns item
    /// is active; the same holds for "/inventory" next to its categories and stock-count children.
    /// </summary>
    private readonly List<NavItem> _items = new()
    {
        new("نقطة البيع", "/pos", "POS", NavLinkMatch.All),
        new("المرتجعات",  "/pos/returns",         "RFD", NavLinkMatch.Prefix),
        new("لوحة التحكم", "/dashboard", "DSH", NavLinkMatch.All),
        new("المخزون", "/inventory", "INV", NavLinkMatch.All),
        new("التصنيفات", "/inventory/categories", "CAT", NavLinkMatch.Prefix),
        new("الجرد", "/inventory/stock-count", "SC", NavLinkMatch.Prefix),
        new("المشتريات", "/purchasing", "PUR", NavLinkMatch.Prefix),
        new("العملاء", "/customers", "CUS", NavLinkMatch.Prefix),
        new("الموردين", "/suppliers", "SUP", NavLinkMatch.Prefix),
        new("الخزينة", "/treasury", "CSH", NavLinkMatch.Prefix),
        new("المصروفات", "/expenses", "EXP", NavLinkMatch.Prefix),
        new("دليل الحسابات", "/accounting/chart", "ACC", NavLinkMatch.All),
        new("دفتر اليومية", "/accounting/journal", "JE", NavLinkMatch.Prefix),
        new("التقارير المحاسبية", "/accounting/reports", "FIN", NavLinkMatch.Prefix),
        new("إقفال الفترات", "/accounting/close", "CLS", NavLinkMatch.Prefix),
        new("التقارير", "/reports", "RPT", NavLinkMatch.All),
    };

    /// <summary>
    /// Every admin entry uses Prefix matching, so sub-pages keep their entry active.
    /// </summary>
    private readonly List<NavItem> _adminItems = new()
    {
        new("الإعدادات",   "/settings/shop",     "SET", NavLinkMatch.Prefix),
        new("المستخدمون",  "/admin/users",       "USR", NavLinkMatch.Prefix),
        new("الأدوار",     "/admin/roles",       "RLE", NavLinkMatch.Prefix),
        new("الطابعات",    "/settings/printers",  "PRT", NavLinkMatch.Prefix),
        new("الباكاب",     "/settings/backup",   "BAK", NavLinkMatch.Prefix),
        new("الترخيص",     "/settings/license",  "LIC", NavLinkMatch.Prefix),
        new("سجل العمليات","/settings/audit",    "AUD", NavLinkMatch.Prefix),
        new("التحديثات",   "/settings/updates",  "UPD", NavLinkMatch.Prefix),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");

        foreach (var item in _items)
        {
            // Every iteration reuses the same sequence numbers; without keys, the diff matches the
            // links by position, which holds because the lists never change.
            builder.OpenComponent<NavLink>(1);
            // NavLink passes unmatched attributes such as class and href to its anchor, and adds
            // its active class when the route matches.
            builder.AddComponentParameter(2, "class", "mx-nav-item");
            builder.AddComponentParameter(3, "href", item.Href);
            builder.AddComponentParameter(4, "Match", item.Match);
            builder.AddAttribute(5, "ChildContent", ItemContent(item));
            builder.CloseComponent();
        }

        // Administration section is only shown to users who can manage users.
        if (Session.HasPermission("Users.Manage"))
        {
            // The admin block starts at a new sequence range so its elements never share numbers
            // with the main loop.
            builder.AddMarkupContent(13, AdminHeaderMarkup);

            foreach (var item in _adminItems)
            {
                builder.OpenComponent<NavLink>(14);
                builder.AddComponentParameter(15, "class", "mx-nav-item");
                builder.AddComponentParameter(16, "href", item.Href);
                builder.AddComponentParameter(17, "Match", item.Match);
                builder.AddAttribute(18, "ChildContent", ItemContent(item));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Static, and closes over the given item; the icon span is aria-hidden so assistive technology
    /// reads only the label, and the newline adds whitespace between the two spans.
    /// </summary>
    private static RenderFragment ItemContent(NavItem item) => content =>
    {
        content.OpenElement(0, "span");
        content.AddAttribute(1, "class", "mx-nav-icon");
        content.AddAttribute(2, "aria-hidden", "true");
        content.AddContent(3, item.Icon);
        content.CloseElement();
        content.AddMarkupContent(4, "\n");
        content.OpenElement(5, "span");
        content.AddContent(6, item.Label);
        content.CloseElement();
    };

    /// <summary>
    /// Match is passed to NavLink as-is to choose exact or prefix route matching.
    /// </summary>
    private record NavItem(string Label, string Href, string Icon, NavLinkMatch Match);
}
