/*
 * Tests the report pages by rendering each one in its own bUnit context over a host that holds one
 * sale or purchase, then clicking Excel and reading back the workbook. OpenAndExportAsync takes
 * the workbook out of the data URI the page passes to JS eval and flattens it into rows of
 * strings. FollowLink renders the same RouteView again with new route data after navigating, so a
 * page must react to a new URL without being built again. Shown rows keep the page's formatting
 * (296.40), while the sheet holds raw numbers (296.4).
 */
using System.Text.RegularExpressions;
using Bunit;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Purchasing;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;
using RalteRel.Tests.Business;
using RalteRel.UI.Components.Pages.Reports;

namespace RalteRel.Tests.Pages;

public class ReportPagesTests
{
    /// <summary>Renders the page at <paramref name="url"/>, waits for a table row holding <paramref name="key"/>,
    /// then clicks Excel and opens the workbook the page hands to JS as a data URI. Returns the rows
    /// shown and the sheet's rows (title first).</summary>
    private static async Task<(string[] Shown, string[][] Sheet)> OpenAndExportAsync<T>(TestHost host, string url, string key)
        where T : IComponent
    {
        // Each call gets its own context, so the single "eval" invocation read below belongs to
        // this export.
        await using var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);
        // Loose mode answers JS calls with defaults instead of failing, so the page's eval runs
        // and is recorded.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Navigating before rendering gives the page the URL it reads to pick its report, such as
        // customer or supplier aging.
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        var cut = ctx.Render<T>();
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tbody tr"), r => r.TextContent.Contains(key)));

        cut.FindAll("button").Single(b => b.TextContent.Contains("Excel")).Click();

        var script = (string)ctx.JSInterop.Invocations["eval"].Single().Arguments[0]!;
        // Captures the base64 payload between "base64," and the closing quote of the data URI in
        // the script.
        var b64 = Regex.Match(script, "base64,([A-Za-z0-9+/=]+)'").Groups[1].Value;
        using var book = new XLWorkbook(new MemoryStream(Convert.FromBase64String(b64)));
        var sheet = book.Worksheet(1);
        Assert.StartsWith("مدير إكس — ", sheet.Cell(1, 1).GetString());
        // Each used row becomes the strings of its cells from column 1 to its last used cell, so
        // blank cells inside a row stay as empty strings and keep the column positions.
        var rows = sheet.RowsUsed().Select(r => r.Cells(1, r.LastCellUsed().Address.ColumnNumber).Select(c => c.GetString()).ToArray());
        return (cut.FindAll("tbody tr").Select(r => r.TextContent).ToArray(), rows.ToArray());
    }

    /// <summary>
    /// Starts a host and sells one unit of SKU-9017 to the given customer, or to no customer, paid
    /// 296.4 by the given method.
    /// </summary>
    private static async Task<TestHost> SoldAsync(string? customer, PaymentMethod method)
    {
        var host = await SellKit.StartAsync();
        await SellKit.SellAsync(host, customer, [("SKU-9017", 1)], SellKit.Pay(method, 296.4m));
        return host;
    }

    [Fact]
    public async Task Customer_aging_shows_a_credit_sale_and_exports_it()
    {
        await using var host = await SoldAsync("CUS-001", PaymentMethod.Credit);

        var (shown, sheet) = await OpenAndExportAsync<Aging>(host, "/reports/ar-aging", "CUS-001");

        Assert.Contains("296.40", shown.Single(r => r.Contains("CUS-001")));
        // On the sheet the customer code is in the first column and the unformatted amount is in
        // the third.
        Assert.Contains(sheet, r => r[0] == "CUS-001" && r[2] == "296.4");
    }

    [Fact]
    public async Task Supplier_aging_shows_a_confirmed_purchase_and_exports_it()
    {
        await using var host = await SellKit.StartAsync();
        var purchases = host.Get<IPurchaseService>();
        var id = (await purchases.CreateDraftAsync(new((await host.Db.Suppliers.SingleAsync(s => s.Code == "SUP-003")).Id,
            (await host.Db.Warehouses.SingleAsync()).Id, DateTime.UtcNow, null,
            [new((await host.Db.Products.SingleAsync(p => p.Code == "SKU-9017")).Id, 2, Money.EGP(180))]))).Value;
        // Confirming the purchase is what puts it in supplier aging; 2 units at 180 give the 360
        // expected below.
        Assert.True((await purchases.ConfirmAsync(id)).Success);

        var (shown, sheet) = await OpenAndExportAsync<Aging>(host, "/reports/ap-aging", "SUP-003");

        // The supplier-aging route lists no customer rows.
        Assert.DoesNotContain(shown, r => r.Contains("CUS-"));
        Assert.Equal("مدير إكس — تقادم الموردين", sheet[0][0]);
        Assert.Contains(sheet, r => r[0] == "SUP-003" && r[1] == "أنكر للتجارة" && r[2] == "360");
    }

    /// <summary>Follows an in-app link between a page's two routes the way the program's router does:
    /// the same RouteView is handed new route data for the same page type.</summary>
    private static IRenderedComponent<RouteView> FollowLink<T>(BunitContext ctx, string from, string to, string firstKey)
    {
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo(from);
        // The route data carries no parameters, so the page learns which report to show only from
        // the navigation URL.
        var cut = ctx.Render<RouteView>(p => p.Add(x => x.RouteData, new RouteData(typeof(T), new Dictionary<string, object?>())));
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tbody tr"), r => r.TextContent.Contains(firstKey)));
        nav.NavigateTo(to);
        // Rendering the same RouteView again mirrors the router after an in-app link: it keeps the
        // page instance and only sets its parameters again.
        cut.Render(p => p.Add(x => x.RouteData, new RouteData(typeof(T), new Dictionary<string, object?>())));
        return cut;
    }

    [Fact]
    public async Task Aging_and_stock_pages_follow_a_link_to_their_other_route()
    {
        await using var host = await SoldAsync("CUS-001", PaymentMethod.Credit);
        await using var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);
        var aging = FollowLink<Aging>(ctx, "/reports/ar-aging", "/reports/ap-aging", "CUS-001");
        aging.WaitForAssertion(() => Assert.Equal("تقادم ذمم الموردين", aging.Find("h1").TextContent));
        // The supplier table must replace the customer rows rather than add to them.
        aging.WaitForAssertion(() => Assert.DoesNotContain("CUS-001", aging.Markup));

        var stock = FollowLink<StockOnHand>(ctx, "/reports/stock-on-hand", "/reports/low-stock", "SKU-9017");
        stock.WaitForAssertion(() => Assert.Equal("المنتجات تحت الحد الأدنى", stock.Find("h1").TextContent));
        // Fewer rows than all products plus the total row shows the low-stock filter took effect.
        var all = await host.Db.Products.CountAsync() + 1; // and the total row
        stock.WaitForAssertion(() => Assert.True(stock.FindAll("tbody tr").Count < all));
    }

    [Fact]
    public async Task Daily_sales_lists_todays_invoice_and_exports_it()
    {
        await using var host = await SoldAsync(null, PaymentMethod.Cash);
        var number = (await host.Db.SaleInvoices.SingleAsync()).InvoiceNumber;

        var (_, sheet) = await OpenAndExportAsync<DailySales>(host, "/reports/daily-sales", number);

        // A sale with no customer shows "زائر" as its customer on the sheet, beside its invoice
        // number and amount.
        Assert.Contains(sheet, r => r[0] == number && r[2] == "زائر" && r[4] == "296.4");
    }

    [Fact]
    public async Task Sales_by_cashier_lists_the_admins_sale_and_exports_it()
    {
        await using var host = await SoldAsync(null, PaymentMethod.Cash);

        var (_, sheet) = await OpenAndExportAsync<SalesByCashier>(host, "/reports/sales-by-cashier", "المدير");

        // The admin's single sale gives 1 in the second column and 296.4 in the next two.
        Assert.Contains(sheet, r => r[0] == "المدير" && r[1] == "1" && r[2] == "296.4" && r[3] == "296.4");
    }

    [Fact]
    public async Task Stock_on_hand_shows_quantity_left_after_a_sale_and_exports_it()
    {
        await using var host = await SoldAsync(null, PaymentMethod.Cash);
        var left = await SellKit.StockAsync(host, "SKU-9017");

        var (shown, sheet) = await OpenAndExportAsync<StockOnHand>(host, "/reports/stock-on-hand", "SKU-9017");

        Assert.Equal(await host.Db.Products.CountAsync(), shown.Length - 1); // and the total row
        // The fourth sheet column must equal the stock left after the sale.
        Assert.Contains(sheet, r => r[0] == "SKU-9017" && decimal.Parse(r[3]) == left);
    }

    [Fact]
    public async Task Low_stock_lists_a_product_sold_down_to_its_minimum_and_exports_it()
    {
        await using var host = await SellKit.StartAsync();
        var sold = await SellKit.StockAsync(host, "SKU-9028") - 5; // Soundcore Mini, 850 + 14 % tax, minimum 5
        // Selling all but 5 units leaves SKU-9028 at exactly its minimum of 5, and each unit is
        // paid at 969.
        await SellKit.SellAsync(host, null, [("SKU-9028", sold)], SellKit.Pay(PaymentMethod.Cash, sold * 969m));

        var (_, sheet) = await OpenAndExportAsync<StockOnHand>(host, "/reports/low-stock", "SKU-9028");

        Assert.Contains(sheet, r => r[0] == "SKU-9028" && r[3] == "5");
        // On every product row of the low-stock sheet, the fourth column is at or below the fifth.
        Assert.All(sheet.Where(r => r[0].StartsWith("SKU-")), r => Assert.True(decimal.Parse(r[3]) <= decimal.Parse(r[4])));
    }
}
