/*
 * Tests the cash book and cash shifts on a host that already has sample data and a signed-in user.
 * Each test rings up one cash sale through SellKit, then records manual movements or bank
 * transfers through the treasury service. It then checks the day's totals grouped by source, the
 * drawer balance, and a shift's expected cash and variance.
 */
using RalteRel.Business.Authentication;
using RalteRel.Business.Treasury;
using RalteRel.Business.Treasury.Shifts;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Business;

public class TreasuryTests
{
    [Fact]
    public async Task Cash_book_by_source_with_manual_entries_and_a_bank_transfer()
    {
        await using var host = await SellKit.StartAsync();
        var treasury = host.Get<ITreasuryService>();
        // The customer tenders 300, but only the sale total of 296.4 reaches the cash book.
        await SellKit.SellAsync(host, null, [("SKU-9017", 1)], SellKit.Pay(PaymentMethod.Cash, 300));

        Assert.True((await treasury.RecordManualInAsync(Money.EGP(500), "رأس مال", null)).Success);
        // Refused because 900 is more than the 796.4 in the drawer (296.4 + 500).
        Assert.False((await treasury.RecordManualOutAsync(Money.EGP(900), "سحب", null)).Success);
        Assert.True((await treasury.RecordManualOutAsync(Money.EGP(100), "سحب", "للمالك")).Success);
        // Refused: after the 100 withdrawal only 696.4 remains, which is less than 700.
        Assert.False((await treasury.TransferToBankAsync(Money.EGP(700), "البنك الأهلي", null)).Success);
        Assert.True((await treasury.TransferToBankAsync(Money.EGP(400), "البنك الأهلي", "TR-1")).Success);

        var day = await treasury.GetDayAsync(DateOnly.FromDateTime(DateTime.UtcNow), "EGP");
        // Totals trace as in 296.4 + 500 = 796.4, out 100 + 400 = 500, closing 0 + 796.4 - 500 =
        // 296.4.
        Assert.Equal((0m, 796.4m, 500m, 296.4m), (day.Opening.Amount, day.TotalIn.Amount, day.TotalOut.Amount, day.Closing.Amount));
        Assert.Equal(
            [(CashSource.Sale, 296.4m, 0m), (CashSource.Manual, 500m, 100m), (CashSource.BankTransfer, 0m, 400m)],
            day.BySource.Select(b => (b.Source, b.TotalIn.Amount, b.TotalOut.Amount)));
        Assert.Equal(296.4m, await SellKit.DrawerAsync(host));
        Assert.Single(await treasury.SearchAsync(new(day.Date, CashDirection.Out, CashSource.BankTransfer)));
    }

    [Fact]
    public async Task Cash_shift_opened_and_closed_with_its_summary_and_variance()
    {
        await using var host = await SellKit.StartAsync();
        var shifts = host.Get<IShiftService>();
        var user = host.Get<CurrentUserService>().UserId!.Value;

        var id = (await shifts.OpenAsync(user, Money.EGP(200))).Value;
        // A user may hold only one open shift at a time.
        Assert.False((await shifts.OpenAsync(user, Money.EGP(50))).Success);
        Assert.Equal(id, (await shifts.GetCurrentAsync(user))!.Id);
        await SellKit.SellAsync(host, null, [("SKU-9017", 1)], SellKit.Pay(PaymentMethod.Cash, 296.4m));
        await host.Get<ITreasuryService>().RecordManualOutAsync(Money.EGP(50), "نثريات", null);

        // Expected cash is 200 + 296.4 - 50 = 446.4, so a counted 440 gives a variance of 440 -
        // 446.4 = -6.4.
        var closed = await shifts.CloseAsync(id, Money.EGP(440), "عجز");

        Assert.Equal((200m, 296.4m, 50m, 446.4m, 440m, -6.4m),
            (closed.Value!.OpeningBalance.Amount, closed.Value.CashIn.Amount, closed.Value.CashOut.Amount,
             closed.Value.Expected.Amount, closed.Value.ActualCount.Amount, closed.Value.Variance.Amount));
        // Closing ends the user's current shift, but its summary stays readable by id, and a
        // second close is refused.
        Assert.Null(await shifts.GetCurrentAsync(user));
        Assert.Equal(-6.4m, (await shifts.GetSummaryAsync(id))!.Variance.Amount);
        Assert.False((await shifts.CloseAsync(id, Money.EGP(440), null)).Success);
    }
}
