/*
 * Drives the customer form and the supplier detail page through the sample shop. The customer test
 * creates a customer and finds its row on the list. It opens the customer by the id in the URL the
 * row click leads to, edits the phone, and reopens the form to check the stored values. The
 * supplier test pays part of a seeded supplier's balance through the payment dialog.
 */
using Bunit;
using RalteRel.UI.Components.Pages.Customers;
using CustomersPage = RalteRel.UI.Components.Pages.Customers.Index;
using SupplierPage = RalteRel.UI.Components.Pages.Suppliers.Detail;
using SuppliersPage = RalteRel.UI.Components.Pages.Suppliers.Index;

namespace RalteRel.Tests.Pages;

public class PartyFormPagesTests
{
    [Fact]
    public async Task Customer_form_creates_a_customer_found_on_the_list_and_keeps_an_edited_phone()
    {
        await using var shop = await SampleShop.OpenAsync();
        var form = shop.Render<CustomerForm>();
        form.WaitForElements("form input");
        await form.Find("form").SubmitAsync();
        // Submitting with no name is rejected by the form with a validation card before anything
        // is saved.
        Assert.Equal("الاسم مطلوب.", form.Find(".mx-error-card").TextContent);

        await form.FindAll("form input")[1].InputAsync(new() { Value = "منى سمير" });
        await form.FindAll("form input")[2].InputAsync(new() { Value = "+201012345099" });
        await form.Find("form").SubmitAsync();
        var list = shop.Render<CustomersPage>();
        list.WaitForAssertion(() => Assert.Contains(list.FindAll("tbody tr"), r => r.TextContent.Contains("منى سمير")));
        await list.FindAll("tbody tr").Single(r => r.TextContent.Contains("منى سمير")).ClickAsync(new());
        // The row click navigates to the customer's page, and the last path segment of that URL is
        // the new id.
        var id = Guid.Parse(shop.Uri.Split('/')[^1]);

        var edit = shop.Render<CustomerForm>(p => p.Add(x => x.Id, id));
        edit.WaitForAssertion(() => Assert.Equal("+201012345099", edit.FindAll("form input")[2].GetAttribute("value")));
        await edit.FindAll("form input")[2].InputAsync(new() { Value = "+201112345099" });
        await edit.Find("form").SubmitAsync();
        Assert.Equal($"http://localhost/customers/{id}", shop.Uri);
        var again = shop.Render<CustomerForm>(p => p.Add(x => x.Id, id));
        // CUS-0011 is the code the shop gave the new customer; it is read back from the first
        // input together with the edited phone.
        again.WaitForAssertion(() => Assert.Equal(("CUS-0011", "+201112345099"),
            (again.FindAll("form input")[0].GetAttribute("value"), again.FindAll("form input")[2].GetAttribute("value"))));
    }

    [Fact]
    public async Task Supplier_page_opened_from_the_list_pays_part_of_the_balance()
    {
        await using var shop = await SampleShop.OpenAsync();
        var list = shop.Render<SuppliersPage>();
        list.WaitForAssertion(() => Assert.Contains(list.FindAll("tbody tr"), r => r.TextContent.Contains("SUP-001")));
        await list.FindAll("tbody tr").Single(r => r.TextContent.Contains("SUP-001")).ClickAsync(new());
        var cut = shop.Render<SupplierPage>(p => p.Add(x => x.Id, Guid.Parse(shop.Uri.Split('/')[^1])));
        // Seeded SUP-001 owes 4,200.00 and has no movements yet, so its table starts empty.
        cut.WaitForAssertion(() => Assert.Contains("4,200.00", cut.Find(".mx-card").TextContent));
        Assert.Empty(cut.FindAll("tbody tr"));

        await cut.FindAll("button").Single(b => b.TextContent == "سداد دفعة").ClickAsync(new());
        await cut.Find(".mx-dialog input[type=number]").InputAsync(new() { Value = "0" });
        await cut.FindAll(".mx-dialog button").Single(b => b.TextContent == "تأكيد").ClickAsync(new());
        // A zero amount is refused inside the dialog, which stays open so the next amount can be
        // typed into it.
        Assert.Equal("المبلغ يجب أن يكون أكبر من صفر.", cut.Find(".mx-auth-alert").TextContent);

        await cut.Find(".mx-dialog input[type=number]").InputAsync(new() { Value = "1500" });
        await cut.FindAll(".mx-dialog button").Single(b => b.TextContent == "تأكيد").ClickAsync(new());
        Assert.Empty(cut.FindAll(".mx-dialog"));
        // 4,200.00 minus the 1,500.00 just paid leaves 2,700.00.
        Assert.Contains("2,700.00", cut.Find(".mx-card").TextContent);
        var row = cut.Find("tbody tr").Children;
        // The new movement's fourth to sixth cells hold the 1,500.00 payment, a dash for the empty
        // column and -1,500.00.
        Assert.Equal(("1,500.00", "—", "-1,500.00"), (row[3].TextContent, row[4].TextContent, row[5].TextContent));
    }
}
