/*
 * Renders the customer list and detail pages over a sample shop with bUnit. The tests change some
 * customers in the database, then check the quick filters for debtors, creditors and inactive
 * customers. They also make a credit sale and record a payment from the detail page's dialog,
 * checking both the statement and the stored rows.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;
using RalteRel.Tests.Business;
using RalteRel.UI.Components.Pages.Customers;
using Index = RalteRel.UI.Components.Pages.Customers.Index;

namespace RalteRel.Tests.Pages;

public class CustomerPagesTests
{
    [Fact]
    public async Task Customers_filters_show_debtors_creditors_and_inactive_only()
    {
        await using var shop = await SampleShop.OpenAsync();
        var db = shop.Host.Db;
        (await db.Customers.SingleAsync(c => c.Code == "CUS-001")).CurrentBalance = Money.EGP(-50);
        (await db.Customers.SingleAsync(c => c.Code == "CUS-003")).IsActive = false;
        await db.SaveChangesAsync();
        var cut = shop.Render<Index>();
        // Ten sample customers minus the inactive one leaves 9 rows, so inactive customers are
        // hidden by default.
        cut.WaitForAssertion(() => Assert.Equal(9, cut.FindAll("tbody tr").Count));

        // Clicks the quick filter with the given label, then returns the customer codes from
        // column 1, sorted.
        async Task<string[]> Filter(string label)
        {
            await cut.FindAll("button.mx-quick-filter").Single(b => b.TextContent == label).ClickAsync(new());
            return cut.FindAll("tbody tr").Select(r => r.Children[1].TextContent).Order().ToArray();
        }

        Assert.Equal(["CUS-002", "CUS-005", "CUS-008", "CUS-009"], await Filter("المدينون"));
        Assert.Equal(["CUS-001"], await Filter("الدائنون"));
        Assert.Equal(["CUS-003"], await Filter("غير نشطين"));
    }

    [Fact]
    public async Task Customer_detail_shows_the_statement_and_records_a_payment()
    {
        await using var shop = await SampleShop.OpenAsync();
        await SellKit.SellAsync(shop.Host, "CUS-002", [("SKU-9017", 1)], SellKit.Pay(PaymentMethod.Credit, 296.4m));
        var id = (await shop.Host.Db.Customers.SingleAsync(c => c.Code == "CUS-002")).Id;
        var cut = shop.Render<Detail>(p => p.Add(x => x.Id, id));
        // The sale's amount shows in column 3 of the statement's first row.
        cut.WaitForAssertion(() => Assert.Equal("296.40", cut.Find("tbody tr").Children[3].TextContent));

        await cut.FindAll("button").Single(b => b.TextContent.Contains("تحصيل دفعة")).ClickAsync(new());
        await cut.Find(".mx-dialog input[type=number]").InputAsync(new() { Value = "100" });
        await cut.Find(".mx-dialog input[type=text]").InputAsync(new() { Value = "دفعة أولى" });
        await cut.FindAll(".mx-dialog button").Single(b => b.TextContent == "تأكيد").ClickAsync(new());

        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));
        Assert.Empty(cut.FindAll(".mx-dialog"));
        Assert.Contains("346.40", cut.Find(".mx-card").TextContent);
        // A fresh scope gives a new context; the shared one already tracks this customer and would
        // hand back its cached balance instead of the saved one.
        using var scope = shop.Host.NewScope();
        var db = scope.ServiceProvider.GetRequiredService<RalteRelDbContext>();
        var payment = await db.Payments.SingleAsync(p => p.Notes == "دفعة أولى");
        // The dialog records the payment as cash with the entered amount and note.
        Assert.Equal((id, 100m, PaymentMethod.Cash), (payment.CustomerId!.Value, payment.Amount.Amount, payment.PaymentMethod));
        Assert.Equal(346.4m, (await db.Customers.SingleAsync(c => c.Id == id)).CurrentBalance.Amount);
    }
}
