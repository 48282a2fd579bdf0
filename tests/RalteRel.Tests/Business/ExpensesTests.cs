/*
 * Checks expense categories and expenses through the expense service. The expense test funds the
 * drawer through the treasury service, then traces each expense into the drawer balance, the
 * journal and the monthly summaries, and back out again on delete.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Business.Expenses;
using RalteRel.Business.Treasury;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Business;

public class ExpensesTests
{
    [Fact]
    public async Task Categories_are_listed_added_and_removed_but_system_ones_stay()
    {
        await using var host = await SellKit.StartAsync();
        var expenses = host.Get<IExpenseService>();
        var categories = await expenses.GetCategoriesAsync();
        // The seeded list holds 14 system categories and, as the count after the add-and-delete
        // shows, nothing else.
        Assert.Equal(14, categories.Count(c => c.IsSystem));

        // The name is sent with surrounding spaces; the next create, with the bare name, is
        // refused as a duplicate.
        var id = (await expenses.CreateCategoryAsync(new(" اشتراكات ", true, null))).Value;
        Assert.False((await expenses.CreateCategoryAsync(new("اشتراكات", false, null))).Success);
        // The first listed category is a system one, so deleting it is refused.
        Assert.False((await expenses.DeleteCategoryAsync(categories[0].Id)).Success);
        Assert.True((await expenses.DeleteCategoryAsync(id)).Success);
        Assert.Equal(14, (await expenses.GetCategoriesAsync()).Count);
    }

    [Fact]
    public async Task Expense_recorded_from_the_drawer_edited_summarised_and_deleted()
    {
        await using var host = await SellKit.StartAsync();
        var expenses = host.Get<IExpenseService>();
        var power = (await expenses.GetCategoriesAsync()).Single(c => c.Name == "كهرباء");
        var now = DateTime.UtcNow;
        CreateExpenseRequest Power(decimal amount) => new(now, power.Id, power.Name, Money.EGP(amount), PaymentMethod.Cash, "فاتورة الشهر");

        // With nothing yet in the drawer, a cash expense of 250 is refused; the same request
        // succeeds once 1000 has been put in.
        Assert.False((await expenses.CreateAsync(Power(250))).Success);
        await host.Get<ITreasuryService>().RecordManualInAsync(Money.EGP(1000), "رأس مال", null);
        var created = await expenses.CreateAsync(Power(250));
        Assert.True(created.Success, string.Join(", ", created.Errors));
        var id = created.Value;
        // A card expense with no category id and a typed category name; it leaves the drawer
        // alone, so the drawer reads 1000 - 250 = 750.
        await expenses.CreateAsync(new(now, null, "مستهلكات", Money.EGP(100), PaymentMethod.Card, "أكياس"));

        Assert.Equal(750m, await SellKit.DrawerAsync(host));
        var journal = await SellKit.JournalAsync(host, id, JournalSource.Expenses);
        Assert.Equal((250m, -250m), (journal["53"], journal["1101"]));
        // Changing only the notes is accepted, while the same edit with the amount raised from 250
        // to 300 is refused; the notes read back show the first edit was saved.
        Assert.True((await expenses.UpdateAsync(new(id, now, power.Id, "كهرباء", Money.EGP(250), PaymentMethod.Cash, "فاتورة مايو"))).Success);
        Assert.False((await expenses.UpdateAsync(new(id, now, power.Id, "كهرباء", Money.EGP(300), PaymentMethod.Cash, "فاتورة مايو"))).Success);
        Assert.Equal("فاتورة مايو", (await host.Db.Expenses.AsNoTracking().SingleAsync(e => e.Id == id)).Notes);

        // A month summary counts only the expenses in its own currency.
        await expenses.CreateAsync(new(now, null, "مستهلكات", new Money(40, "USD"), PaymentMethod.Card, null));
        // The EGP summary has 250 + 100 = 350 over 2 expenses, grouped by category name, and
        // leaves out the 40 USD expense, which the USD summary counts alone.
        var month = await expenses.GetMonthlySummaryAsync(now.Year, now.Month, "EGP");
        Assert.Equal((350m, 2), (month.Total.Amount, month.Count));
        Assert.Equal([("كهرباء", 250m), ("مستهلكات", 100m)], month.ByCategory.Select(c => (c.CategoryName, c.Total.Amount)));
        var usd = await expenses.GetMonthlySummaryAsync(now.Year, now.Month, "USD");
        Assert.Equal((40m, 1), (usd.Total.Amount, usd.Count));

        // Deleting puts the 250 back in the drawer and brings every journal account for this
        // expense to a net of zero; the card expense and the USD one remain, hence 2.
        Assert.True((await expenses.DeleteAsync(id)).Success);
        Assert.Equal(1000m, await SellKit.DrawerAsync(host));
        Assert.All((await SellKit.JournalAsync(host, id, JournalSource.Expenses)).Values, v => Assert.Equal(0m, v));
        Assert.Equal(2, (await expenses.SearchAsync(new())).TotalCount);
    }
}
