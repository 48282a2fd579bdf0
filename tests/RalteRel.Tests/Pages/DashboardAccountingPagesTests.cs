/*
 * Renders the dashboard, the ledger of one account and the accounting reports with bUnit. The host
 * holds sample data and a single confirmed cash sale of 296.40. The tests check that this sale
 * shows in the dashboard cards, in the ledger of the cash account and in the trial balance. They
 * also check that the income statement and balance sheet render, and that a danger alert is drawn
 * in its danger style.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using RalteRel.Shared.Enums;
using RalteRel.Tests.Business;
using RalteRel.UI.Components.Pages;
using RalteRel.UI.Components.Pages.Accounting;

namespace RalteRel.Tests.Pages;

public class DashboardAccountingPagesTests
{
    /// <summary>Sample data, signed in as admin, with one confirmed cash sale of a 296.40 cable.</summary>
    private static async Task<(TestHost, BunitContext)> StartAsync()
    {
        var host = await SellKit.StartAsync();
        await SellKit.SellAsync(host, null, [("SKU-9017", 1)], SellKit.Pay(PaymentMethod.Cash, 296.4m));
        var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        return (host, ctx);
    }

    [Fact]
    public async Task Dashboard_draws_the_snapshot_and_a_danger_alert_in_its_danger_style()
    {
        var (host, ctx) = await StartAsync();
        await using var _ = host;
        await using var __ = ctx;

        var cut = ctx.Render<Dashboard>();

        // The first card shows the day's sales: the 296.40 total and one invoice.
        cut.WaitForAssertion(() => Assert.Contains("296.40", cut.FindAll(".mx-card")[0].TextContent));
        Assert.Contains("1 فاتورة", cut.FindAll(".mx-card")[0].TextContent);
        Assert.Contains("296.40", cut.FindAll(".mx-card")[2].TextContent); // cash in the drawer
        // No backup was ever taken: the service raises a Danger alert.
        var alert = cut.FindAll("span").Single(s => s.TextContent.Contains("لا توجد نسخة احتياطية"));
        // The alert says no backup exists and is drawn with the danger colour variable.
        Assert.Contains("var(--mx-danger)", alert.GetAttribute("style"));
    }

    [Fact]
    public async Task Ledger_of_the_cash_account_shows_the_posted_sale_and_the_balance()
    {
        var (host, ctx) = await StartAsync();
        await using var _ = host;
        await using var __ = ctx;
        // 1101 is the seeded cash account that the sale was posted to.
        var cash = await host.Db.Accounts.SingleAsync(a => a.Code == "1101");

        var cut = ctx.Render<Ledger>(p => p.Add(x => x.Id, cash.Id));

        cut.WaitForAssertion(() => Assert.Equal("الصندوق", cut.Find("h1").TextContent));
        var row = cut.FindAll("tbody tr").Select(r => r.QuerySelectorAll("td").Select(td => td.TextContent).ToArray()).Last();
        // In the last row, the sale appears as a debit of 296.40 in column 4 and a dash in column
        // 5.
        Assert.Equal(("296.40", "—"), (row[4], row[5]));
        // The gold-styled balance text must begin with the running balance in column 6 of the last
        // row.
        Assert.StartsWith(row[6], cut.Find("[style*='--mx-gold-500']").TextContent);
    }

    [Fact]
    public async Task Accounting_reports_show_the_trial_balance_income_statement_and_balance_sheet()
    {
        var (host, ctx) = await StartAsync();
        await using var _ = host;
        await using var __ = ctx;

        var cut = ctx.Render<RalteRel.UI.Components.Pages.Accounting.Reports>();

        // The first view is the trial balance, and its title shows it is balanced.
        cut.WaitForAssertion(() => Assert.Contains("متوازن ✓", cut.Find(".mx-card-title").TextContent));
        Assert.Contains(cut.FindAll("tbody tr"), r => r.TextContent.Contains("1101") && r.TextContent.Contains("296.40"));
        // The second quick filter switches to the income statement, and the third to the balance
        // sheet.
        cut.FindAll("button.mx-quick-filter")[1].Click();
        cut.WaitForAssertion(() => Assert.Contains("صافي المبيعات", cut.Find(".mx-card").TextContent));
        cut.FindAll("button.mx-quick-filter")[2].Click();
        cut.WaitForAssertion(() => Assert.Contains("متوازنة ✓", cut.Find(".mx-card-title").TextContent));
        Assert.Contains("إجمالي الأصول", cut.Find(".mx-card").TextContent);
    }
}
