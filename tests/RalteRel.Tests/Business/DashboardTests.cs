/*
 * Runs three sales against a seeded host (a walk-in cash sale that overpays, a credit sale, and a
 * credit sale dated forty days back), then checks the dashboard snapshot and alerts against those
 * sales and against inventory rows read straight from the database.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Business.Dashboard;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Business;

public class DashboardTests
{
    [Fact]
    public async Task Snapshot_and_alerts_follow_the_sales_stock_and_debts()
    {
        await using var host = await SellKit.StartAsync();
        // Sells all but two units, so the product ends at quantity 2, which the low-stock check
        // near the end looks for.
        var cables = await SellKit.StockAsync(host, "SKU-9017") - 2;
        var cash = cables * 296.4m;
        // The tender exceeds the total by 7.2, yet today's sales and cash on hand both equal cash,
        // so the excess is not counted as takings.
        await SellKit.SellAsync(host, null, [("SKU-9017", cables)], SellKit.Pay(PaymentMethod.Cash, cash + 7.2m));
        await SellKit.SellAsync(host, "CUS-001", [("SKU-9012", 1)], SellKit.Pay(PaymentMethod.Credit, 364.8m));
        var old = (await SellKit.SellAsync(host, "CUS-003", [("SKU-9010", 1)], SellKit.Pay(PaymentMethod.Credit, 1470.6m))).Invoice.Id;
        // ExecuteUpdateAsync writes the date straight to the table; moved 40 days back, this
        // invoice drops out of today's counts (2 invoices, 1 customer) and appears as 40 days
        // overdue.
        await host.Db.SaleInvoices.Where(i => i.Id == old).ExecuteUpdateAsync(s => s.SetProperty(i => i.InvoiceDate, DateTime.UtcNow.AddDays(-40)));

        var snapshot = await host.Get<IDashboardService>().GetSnapshotAsync();

        Assert.Equal((cash + 364.8m, 2, 1), (snapshot.TodaySales.Total.Amount, snapshot.TodaySales.InvoiceCount, snapshot.TodaySales.CustomerCount));
        Assert.Equal(snapshot.TodaySales.Total.Amount, snapshot.SalesByHourToday.Sum());
        Assert.Equal((cash, 364.8m), (snapshot.SalesByMethodToday[PaymentMethod.Cash], snapshot.SalesByMethodToday[PaymentMethod.Credit]));
        Assert.Equal(cash, snapshot.CashOnHand.Amount);
        Assert.Equal(["SKU-9017", "SKU-9012"], snapshot.TopProducts.Select(p => p.Code));
        // Expected value and low-stock count are rebuilt from the rows: the sum of quantity times
        // cost price, and rows at or below their minimum level.
        var stock = await host.Db.InventoryQuantities.AsNoTracking().Select(q => new { q.Quantity, q.Product!.MinStockLevel, q.Product.CostPrice }).ToListAsync();
        Assert.Equal(stock.Sum(q => q.Quantity * q.CostPrice.Amount), snapshot.InventoryValue!.Value.Amount);
        Assert.Equal(stock.Count(q => q.Quantity <= q.MinStockLevel), snapshot.LowStockCount);
        Assert.Contains(snapshot.LowStockTop, l => l.Code == "SKU-9017" && l.Quantity == 2);
        var overdue = Assert.Single(snapshot.OverdueCustomers);
        Assert.Equal(("CUS-003", 1470.6m, 40), (overdue.Code, overdue.Balance.Amount, overdue.DaysOverdue));
        Assert.Equal((7150m, 3), (snapshot.OverduePayables.Amount, snapshot.OverduePayablesCount));

        var alerts = await host.Get<IDashboardService>().GetAlertsAsync();
        Assert.Contains(alerts, a => a.Code == "low-stock" && a.Title.StartsWith($"{snapshot.LowStockCount} "));
        Assert.Contains(alerts, a => a.Code == "overdue-ar" && a.Title.StartsWith("6 "));
    }
}
