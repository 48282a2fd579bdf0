/*
 * Checks the customer and supplier services on a seeded host: creating, editing and deleting
 * parties, sales on credit, collections and supplier payments, and how each moves the party's
 * balance, the drawer, the journal and the statement. The last test covers how a balance's
 * currency limits payments and credit sales, and how generated codes follow the highest existing
 * code.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Business.Parties;
using RalteRel.Business.Sales;
using RalteRel.Business.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Business;

public class PartiesTests
{
    [Fact]
    public async Task Customer_created_sold_to_on_credit_collected_from_and_kept_while_owing()
    {
        await using var host = await SellKit.StartAsync();
        var customers = host.Get<ICustomerService>();
        // Four seeded customers owe money, checked here in order of balance from largest down;
        // none is owed money by the shop.
        Assert.Equal(["CUS-009", "CUS-005", "CUS-002", "CUS-008"],
            (await customers.SearchAsync(new(DebtorsOnly: true))).Items.OrderByDescending(c => c.CurrentBalance.Amount).Select(c => c.Code));
        Assert.Empty((await customers.SearchAsync(new(CreditorsOnly: true))).Items);

        // An existing code is refused, as is a short phone number; a blank code makes the service
        // generate one.
        Assert.False((await customers.CreateAsync(new("CUS-001", "مكرر", null, null, null))).Success);
        Assert.False((await customers.CreateAsync(new("", "هاتف خطأ", "12", null, null))).Success);
        var id = (await customers.CreateAsync(new("", "منى", null, null, null))).Value;
        // The update replaces the generated code with a typed one, which the detail read confirms.
        Assert.True((await customers.UpdateAsync(new(id, "CUS-0011", "منى سمير", "+201012345099", "طنطا", null))).Success);
        var detail = await customers.GetByIdAsync(id);
        Assert.Equal(("CUS-0011", "منى سمير", "طنطا"), (detail!.Code, detail.NameAr, detail.Address));

        await SellKit.SellAsync(host, "CUS-0011", [("SKU-9017", 1)], SellKit.Pay(PaymentMethod.Credit, 296.4m));
        // The credit sale puts 296.4 on the customer; collecting 100 in cash leaves 296.4 - 100 =
        // 196.4 and puts 100 in the drawer.
        var paid = await customers.CollectPaymentAsync(new(id, Money.EGP(100), PaymentMethod.Cash, null, "دفعة"));

        Assert.Equal(196.4m, await SellKit.BalanceAsync(host, "CUS-0011"));
        Assert.Equal(100m, await SellKit.DrawerAsync(host));
        var journal = await SellKit.JournalAsync(host, paid.Value, JournalSource.Payments);
        // The collection posts +100 to account 1101 and -100 to account 1103.
        Assert.Equal((100m, -100m), (journal["1101"], journal["1103"]));
        var statement = await customers.GetStatementAsync(id, DateRange.Today(DateOnly.FromDateTime(DateTime.UtcNow)));
        // The statement runs the balance line by line: 296.4 after the sale, then 296.4 - 100 =
        // 196.4 after the payment.
        Assert.Equal([(296.4m, 0m, 296.4m), (0m, 100m, 196.4m)], statement.Select(l => (l.Debit.Amount, l.Credit.Amount, l.RunningBalance.Amount)));
        // A customer with a balance cannot be deleted; a fresh customer with none can.
        Assert.False((await customers.DeleteAsync(id)).Success);
        Assert.True((await customers.DeleteAsync((await customers.CreateAsync(new("", "مؤقت", null, null, null))).Value)).Success);
    }

    [Fact]
    public async Task Supplier_created_updated_paid_and_kept_while_owed()
    {
        await using var host = await SellKit.StartAsync();
        var suppliers = host.Get<ISupplierService>();
        var creditors = (await suppliers.SearchAsync(new(CreditorsOnly: true))).Items;
        // The suppliers the shop owes sum to 7150, the same total the dashboard reports as overdue
        // payables.
        Assert.Equal(7150m, creditors.Sum(s => s.CurrentBalance.Amount));

        // Created with a null code, then given a typed code and bank details, then deleted while
        // it has no balance.
        var id = (await suppliers.CreateAsync(new(null, "مورد جديد", "+201012346099", null, null, null))).Value;
        Assert.True((await suppliers.UpdateAsync(new(id, "SUP-0006", "مورد الإكسسوار", null, null, "بنك مصر 123", null))).Success);
        Assert.Equal("بنك مصر 123", (await suppliers.GetByIdAsync(id))!.BankInfo);
        Assert.True((await suppliers.DeleteAsync(id)).Success);

        var samsung = creditors.Single(s => s.Code == "SUP-001").Id;
        // The drawer is funded with 1500 so the 1000 cash payment can be made from it, leaving
        // 500.
        await host.Get<ITreasuryService>().RecordManualInAsync(Money.EGP(1500), "رأس مال", null);
        var paid = await suppliers.PaySupplierAsync(new(samsung, Money.EGP(1000), PaymentMethod.Cash, null, "دفعة"));

        // The balance after paying 1000 is 3200, so it was 4200 before.
        Assert.Equal(3200m, (await suppliers.GetByIdAsync(samsung))!.CurrentBalance.Amount);
        Assert.Equal(500m, await SellKit.DrawerAsync(host));
        var journal = await SellKit.JournalAsync(host, paid.Value, JournalSource.Payments);
        // The payment posts +1000 to account 21 and -1000 to account 1101.
        Assert.Equal((1000m, -1000m), (journal["21"], journal["1101"]));
        var statement = await suppliers.GetStatementAsync(samsung, DateRange.Today(DateOnly.FromDateTime(DateTime.UtcNow)));
        // Today's statement holds only the payment, and its running balance starts from zero for
        // the range, so it reads -1000 rather than 3200.
        Assert.Equal((1000m, -1000m), (statement.Single().Debit.Amount, statement.Single().RunningBalance.Amount));
        // A supplier that is still owed cannot be deleted.
        Assert.False((await suppliers.DeleteAsync(samsung)).Success);
    }

    [Fact]
    public async Task Money_in_another_currency_than_a_balance_is_refused_and_new_codes_follow_the_highest()
    {
        await using var host = await SellKit.StartAsync();
        var customers = host.Get<ICustomerService>();
        var sara = (await host.Db.Customers.SingleAsync(c => c.Code == "CUS-002")).Id;
        // The customer's balance of 150 is in pounds, so a USD collection is refused, leaving the
        // balance as it was and adding no payment row.
        Assert.False((await customers.CollectPaymentAsync(new(sara, Money.USD(10), PaymentMethod.Cash, null, null))).Success);
        Assert.Equal(150m, await SellKit.BalanceAsync(host, "CUS-002"));
        Assert.False(await host.Db.Payments.AnyAsync());

        // A zero balance takes the payment's currency; a credit sale in pounds is then refused.
        var ahmed = (await host.Db.Customers.SingleAsync(c => c.Code == "CUS-001")).Id;
        Assert.True((await customers.CollectPaymentAsync(new(ahmed, Money.USD(10), PaymentMethod.Cash, null, null))).Success);
        var draft = await SellKit.DraftAsync(host, "CUS-001", ("SKU-9017", 1));
        Assert.False((await host.Get<ISalesService>().ConfirmAsync(draft, [SellKit.Pay(PaymentMethod.Credit, 296.4m)])).Success);

        // A code typed in the generated form is not generated again.
        Assert.True((await customers.CreateAsync(new("CUS-0012", "يدوي", null, null, null))).Success);
        // After a typed CUS-0012, the next generated code is CUS-0013; suppliers follow the same
        // rule, SUP-0007 then SUP-0008.
        Assert.Equal("CUS-0013", (await customers.GetByIdAsync((await customers.CreateAsync(new("", "تلقائي", null, null, null))).Value))!.Code);
        var suppliers = host.Get<ISupplierService>();
        Assert.True((await suppliers.CreateAsync(new("SUP-0007", "يدوي", null, null, null, null))).Success);
        Assert.Equal("SUP-0008", (await suppliers.GetByIdAsync((await suppliers.CreateAsync(new(null, "تلقائي", null, null, null, null))).Value))!.Code);
    }
}
