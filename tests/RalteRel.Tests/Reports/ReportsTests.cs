/*
 * Checks the report services against sales, purchases and expenses created through the program's
 * own services on a SellKit host. SellAsync and BuyAsync build and confirm documents in the single
 * warehouse. The tests then compare report figures with amounts taken from the returned invoices
 * or with fixed values from the seeded data. Purchase and expense dates are set from UTC now, and
 * tests move a date back where a bucket or range boundary is under test.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RalteRel.Business.Expenses;
using RalteRel.Business.Purchasing;
using RalteRel.Business.Sales;
using RalteRel.Core.ValueObjects;
using RalteRel.Reports.Excel;
using RalteRel.Reports.Inventory;
using RalteRel.Reports.Parties;
using RalteRel.Reports.Sales;
using RalteRel.Reports.Treasury;
using RalteRel.Shared.Enums;
using RalteRel.Tests.Business;

namespace RalteRel.Tests.Reports;

public class ReportsTests
{
    /// <summary>
    /// Uses UTC to match the DateTime.UtcNow dates the tests give to purchases and expenses.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);
    private static DateRange TodayRange => new(Today, Today);

    /// <summary>A confirmed sale paying the exact total as <paramref name="pay"/> splits it (all cash by default).</summary>
    private static async Task<InvoiceDto> SellAsync(TestHost host, string code, decimal qty, string? customer = null,
        decimal discount = 0, Func<decimal, (PaymentMethod, decimal)[]>? pay = null, decimal lineDiscount = 0)
    {
        var sales = host.Get<ISalesService>();
        Guid? customerId = customer is null ? null : (await host.Db.Customers.SingleAsync(c => c.Code == customer)).Id;
        // Opens the draft in the only warehouse; SingleAsync throws if the data holds more than
        // one.
        var id = (await sales.CreateDraftAsync(new(customerId, (await host.Db.Warehouses.SingleAsync()).Id, null))).Value;
        var draft = (await sales.AddLineAsync(id, new(null, null, code, qty, null))).Value!;
        if (lineDiscount > 0)
            draft = (await sales.ApplyLineDiscountAsync(id, draft.Lines[0].LineId, new(DiscountKind.Amount, lineDiscount, null))).Value!;
        if (discount > 0) draft = (await sales.ApplyDiscountAsync(id, new(DiscountKind.Amount, discount, null))).Value!;
        // pay receives the final total and returns the split by method, so the payments always sum
        // to what the invoice owes; without pay, the whole total is cash. For a total of 700, t =>
        // [(Cash, 500), (Card, t - 500)] gives 500 cash and 200 card.
        var payments = (pay ?? (t => [(PaymentMethod.Cash, t)]))(draft.Total.Amount)
            .Select(p => new PaymentRequest(p.Item1, Money.EGP(p.Item2), null)).ToList();
        var confirmed = await sales.ConfirmAsync(id, payments);
        // The errors are joined into the failure message, so a rejected confirmation shows why it
        // failed.
        Assert.True(confirmed.Success, string.Join(", ", confirmed.Errors));
        return confirmed.Value!.Invoice;
    }

    private static async Task BuyAsync(TestHost host, string supplier, string code, decimal qty, decimal cost, DateTime date)
    {
        var purchases = host.Get<IPurchaseService>();
        // One purchase line of qty at the given unit cost, dated date, for the supplier and
        // product found by their codes.
        var id = (await purchases.CreateDraftAsync(new((await host.Db.Suppliers.SingleAsync(s => s.Code == supplier)).Id,
            (await host.Db.Warehouses.SingleAsync()).Id, date, null,
            [new((await host.Db.Products.SingleAsync(p => p.Code == code)).Id, qty, Money.EGP(cost))]))).Value;
        Assert.True((await purchases.ConfirmAsync(id)).Success);
    }

    [Fact]
    public async Task Daily_sales_sum_confirmed_invoices_and_payments_per_method()
    {
        await using var host = await SellKit.StartAsync();
        var a = await SellAsync(host, "SKU-9016", 2, discount: 80, pay: t => [(PaymentMethod.Cash, 500), (PaymentMethod.Card, t - 500)]);
        var b = await SellAsync(host, "SKU-9017", 1, "CUS-001", pay: t => [(PaymentMethod.Credit, t)], lineDiscount: 20);
        var sales = host.Get<ISalesService>();
        // This draft is left unconfirmed to show that the daily report ignores drafts.
        var draft = (await sales.CreateDraftAsync(new(null, a.WarehouseId, null))).Value;
        await sales.AddLineAsync(draft, new(null, null, "SKU-9017", 1, null));

        var day = await host.Get<ISalesReports>().GetDailySalesAsync(Today);

        // Two invoices, because the draft is not counted.
        Assert.Equal(2, day.InvoiceCount);
        // Gross is before any discount: 2 × 390 + 260; discounts are 80 on one invoice and 20 on a line.
        Assert.Equal((1040m, 100m, a.Total.Amount + b.Total.Amount), (day.GrossSales.Amount, day.Discounts.Amount, day.NetSales.Amount));
        // Net must equal gross less discounts plus tax.
        Assert.Equal(day.NetSales.Amount, day.GrossSales.Amount - day.Discounts.Amount + day.Tax.Amount);
        // Cash is invoice a's 500, card is the rest of a, credit is all of b, and nothing went by
        // bank.
        Assert.Equal((500m, a.Total.Amount - 500, 0m, b.Total.Amount),
            (day.CashTotal.Amount, day.CardTotal.Amount, day.BankTotal.Amount, day.CreditTotal.Amount));
        Assert.Equal([(a.InvoiceNumber, null), (b.InvoiceNumber, "أحمد محمد")], day.Invoices.Select(i => (i.InvoiceNumber, (string?)i.CustomerName)));
        // Mixed methods are joined with " + ", in no set order.
        Assert.Equal(new HashSet<string> { "بطاقة", "نقدي" }, day.Invoices[0].PaymentSummary.Split(" + ").ToHashSet());
        Assert.Equal("آجل", day.Invoices[1].PaymentSummary);
    }

    [Fact]
    public async Task Top_products_carry_margin_and_cashiers_split_cash_from_the_rest()
    {
        await using var host = await SellKit.StartAsync();
        var a = await SellAsync(host, "SKU-9016", 2, pay: t => [(PaymentMethod.Cash, 500), (PaymentMethod.Card, t - 500)]);
        var b = await SellAsync(host, "SKU-9017", 1);
        var reports = host.Get<ISalesReports>();

        var top = Assert.Single(await reports.GetTopProductsAsync(TodayRange, 1));
        // Revenue is taken from the invoice line rather than computed, so the margin check holds
        // whatever tax or rounding the line carries.
        var revenue = a.Lines[0].LineTotal.Amount;
        // Cost at sale is the product's cost, 280 a unit.
        Assert.Equal((1, "SKU-9016", 2m, revenue, 560m, revenue - 560, Math.Round((revenue - 560) / revenue * 100, 2)),
            (top.Rank, top.Code, top.Quantity, top.Revenue.Amount, top.Cogs.Amount, top.Margin.Amount, top.MarginPercent));

        var cashier = Assert.Single(await reports.GetSalesByCashierAsync(TodayRange));
        // The only user made both sales: cash is a's 500 plus all of b, which is cash by default,
        // and non-cash is a's card part.
        Assert.Equal(((await host.Db.Users.SingleAsync()).FullName, 2, a.Total.Amount + b.Total.Amount, 500 + b.Total.Amount, a.Total.Amount - 500),
            (cashier.CashierName, cashier.InvoiceCount, cashier.Total.Amount, cashier.Cash.Amount, cashier.NonCash.Amount));
    }

    [Fact]
    public async Task Stock_on_hand_values_bought_stock_and_low_stock_lists_what_sold_out()
    {
        await using var host = await SellKit.StartAsync();
        // Sums the product's quantities over every inventory row.
        decimal OnHand(string code) => host.Db.InventoryQuantities.Where(q => q.Product!.Code == code).Sum(q => q.Quantity);
        // Read before the purchase, so bought is the quantity expected once the 10 arrive.
        var bought = OnHand("SKU-9021") + 10;
        await BuyAsync(host, "SUP-003", "SKU-9021", 10, 380, DateTime.UtcNow);
        // Selling everything on hand of SKU-9020 leaves it at zero, which the report must show as
        // sold out.
        await SellAsync(host, "SKU-9020", OnHand("SKU-9020"));

        var reports = host.Get<IInventoryReports>();
        var stock = await reports.GetStockOnHandAsync();
        var row = stock.Rows.Single(r => r.Code == "SKU-9021");
        // Unit cost is the 380 paid, and value is quantity times cost; with 5 on hand before the
        // purchase, 15 × 380 = 5700.
        Assert.Equal((bought, 380m, bought * 380, "متوفر"), (row.Quantity, row.UnitCost.Amount, row.Value.Amount, row.Status));
        // GrandTotal must equal the sum of the row values.
        Assert.Equal((30, stock.Rows.Sum(r => r.Value.Amount)), (stock.TotalItems, stock.GrandTotal.Amount));
        Assert.Equal("نفد", stock.Rows.Single(r => r.Code == "SKU-9020").Status);

        var low = await reports.GetLowStockAsync();
        Assert.Contains(low.Rows, r => r.Code == "SKU-9020");
        Assert.DoesNotContain(low.Rows, r => r.Code == "SKU-9021");
        // Every low-stock row is at or below its minimum level.
        Assert.All(low.Rows, r => Assert.True(r.Quantity <= r.MinLevel));
    }

    [Fact]
    public async Task Top_customers_rank_by_total_and_aging_keeps_exactly_30_days_in_the_first_bucket()
    {
        await using var host = await SellKit.StartAsync();
        var credit = await SellAsync(host, "SKU-9017", 3, "CUS-003", pay: t => [(PaymentMethod.Credit, t)]);
        var cash = await SellAsync(host, "SKU-9017", 1, "CUS-001");
        await SellAsync(host, "SKU-9017", 1, "CUS-001");
        // This sale has no customer, so it is absent from the customer ranking.
        await SellAsync(host, "SKU-9017", 1);
        var reports = host.Get<IPartyReports>();

        // Ranked by total: the three-unit credit invoice outranks the two one-unit invoices.
        Assert.Equal([(1, "CUS-003", 1, credit.Total.Amount), (2, "CUS-001", 2, 2 * cash.Total.Amount)],
            (await reports.GetTopCustomersAsync(TodayRange, 5)).Select(r => (r.Rank, r.Code, r.InvoiceCount, r.Total.Amount)));

        // The date is moved back exactly 30 days to test the boundary, where 30 days still falls
        // in the first bucket.
        await host.Db.SaleInvoices.Where(i => i.Id == credit.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.InvoiceDate, DateTime.UtcNow.AddDays(-30)));
        var customers = await reports.GetCustomerAgingAsync();
        Assert.Equal("حالي (0-30 يوم)", customers.Rows.Single(r => r.Code == "CUS-003").Bucket);
        // Seeded balances without invoices count as current: 150 + 320 + 80 + 1200.
        Assert.Equal([(5, 1750 + credit.Total.Amount), (0, 0m), (0, 0m), (0, 0m)],
            customers.Buckets.Select(b => (b.Count, b.Total.Amount)));

        // A purchase dated 31 days ago puts 10 × 380 = 3800 of SUP-003's balance just past the
        // first bucket.
        await BuyAsync(host, "SUP-003", "SKU-9021", 10, 380, DateTime.UtcNow.AddDays(-31));
        var suppliers = await reports.GetSupplierAgingAsync();
        var supplier = suppliers.Rows.Single(r => r.Code == "SUP-003");
        Assert.Equal(("31-60 يوم", 3800m), (supplier.Bucket, supplier.CurrentBalance.Amount));
        // The first bucket keeps 7150 across three suppliers, SUP-003 alone sits in the second
        // with 3800, and the grand total is the sum of the buckets.
        Assert.Equal([(3, 7150m), (1, 3800m), (0, 0m), (0, 0m)], suppliers.Buckets.Select(b => (b.Count, b.Total.Amount)));
        Assert.Equal(7150m + 3800m, suppliers.GrandTotal.Amount);
    }

    [Fact]
    public async Task Expenses_by_category_total_and_share_within_the_range()
    {
        await using var host = await SellKit.StartAsync();
        var expenses = host.Get<IExpenseService>();
        // The expense dated 40 days back falls outside TodayRange, so only today's 400 is
        // reported.
        foreach (var (days, category, amount) in new[] { (0, "إيجار", 200m), (0, "كهرباء", 100m), (0, "إيجار", 100m), (-40, "كهرباء", 500m) })
        {
            var created = await expenses.CreateAsync(new(DateTime.UtcNow.AddDays(days), null, category, Money.EGP(amount), PaymentMethod.BankTransfer, ""));
            Assert.True(created.Success, string.Join(", ", created.Errors));
        }

        var report = await host.Get<ITreasuryReports>().GetExpensesByCategoryAsync(TodayRange);

        // Share is a category's total over the grand total: 300 / 400 = 75 and 100 / 400 = 25.
        Assert.Equal([("إيجار", 2, 300m, 75m), ("كهرباء", 1, 100m, 25m)],
            report.Rows.Select(r => (r.Category, r.Count, r.Total.Amount, r.SharePercent)));
        Assert.Equal(400m, report.GrandTotal.Amount);
    }

    [Fact]
    public async Task Excel_table_reads_back_with_the_same_cells()
    {
        await using var host = await TestHost.CreateAsync();
        // The arguments are shop name, title, date text, header row, data rows (one with a null
        // cell) and a total row.
        var bytes = host.Get<IExcelExporter>().BuildTable("المتجر", "المخزون: الحالي", "2025-01-31",
            ["الكود", "الكمية"], [["SKU-1", 3m], ["SKU-2", null]], ["الإجمالي", 3m]);

        using var workbook = new XLWorkbook(new MemoryStream(bytes));
        var sheet = workbook.Worksheet(1);
        // A colon may not stand in a sheet name.
        Assert.Equal("المخزون الحالي", sheet.Name);
        // Row 1 joins the shop name and title with an em dash, and row 2 holds the date text.
        Assert.Equal(("المتجر — المخزون: الحالي", "2025-01-31"), (sheet.Cell(1, 1).GetString(), sheet.Cell(2, 1).GetString()));
        // Rows 4 to 7 hold the header, the two data rows and the total; the null cell reads back
        // as an empty string.
        Assert.Equal(["الكود", "الكمية", "SKU-1", "3", "SKU-2", "", "الإجمالي", "3"],
            Enumerable.Range(4, 4).SelectMany(r => new[] { sheet.Cell(r, 1).GetString(), sheet.Cell(r, 2).GetString() }));
        // The 3 is stored as a number rather than text, the null cell is truly empty, and the
        // total row is bold.
        Assert.Equal((XLDataType.Number, true, true), (sheet.Cell(5, 2).DataType, sheet.Cell(6, 2).IsEmpty(), sheet.Cell(7, 1).Style.Font.Bold));
    }
}
