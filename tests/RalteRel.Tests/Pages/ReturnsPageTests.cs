/*
 * Sells two units of SKU-9017 for cash. It then looks the invoice up by number on the returns
 * page, returns one unit, and checks the refund shown, the line's counts and the refund payment
 * stored.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using RalteRel.Shared.Enums;
using RalteRel.Tests.Business;
using RalteRel.UI.Components.Pages.POS;

namespace RalteRel.Tests.Pages;

public class ReturnsPageTests
{
    [Fact]
    public async Task Return_finds_the_invoice_returns_a_line_and_shows_the_refund()
    {
        await using var shop = await SampleShop.OpenAsync();
        var sale = (await SellKit.SellAsync(shop.Host, null, [("SKU-9017", 2)], SellKit.Pay(PaymentMethod.Cash, 592.8m))).Invoice;
        var cut = shop.Render<Returns>();

        await cut.Find("form input").InputAsync(new() { Value = sale.InvoiceNumber });
        await cut.Find("form").SubmitAsync();
        // Returning one of the two units makes the refund half of 592.8, which is the 296.40 shown
        // as due.
        await cut.Find("input.mx-pos-qty-input").InputAsync(new() { Value = "1" });
        Assert.Equal("296.40 EGP", cut.Find(".mx-pos-total-due .mx-pos-total-value").TextContent);
        await cut.FindAll("button").Single(b => b.TextContent == "تأكيد الإرجاع").ClickAsync(new());

        Assert.Contains("مبلغ الاسترداد: 296.40 EGP.", cut.Find(".mx-form-actions").PreviousElementSibling!.TextContent);
        Assert.Equal(["1", "1"], cut.Find("tbody tr").Children.Skip(2).Take(2).Select(c => c.TextContent));
        // The refund is stored as a payment of type Refund for that same amount.
        Assert.Equal(296.4m, (await shop.Host.Db.Payments.AsNoTracking().SingleAsync(p => p.PaymentType == PaymentType.Refund)).Amount.Amount);
    }
}
