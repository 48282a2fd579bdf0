/*
 * Renders the supplier list, supplier form and treasury page with bUnit over a SellKit host, whose
 * seeded suppliers SUP-001 to SUP-005 the assertions rely on. Each test builds a BunitContext that
 * falls back to the host's services, so pages use the program's real services and database. A test
 * can still override one registration, as the race test does with FirstSearchLate. Saved rows are
 * read through a new scope, so the database context sees what the page wrote rather than its own
 * tracked entities.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Parties;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;
using RalteRel.Tests.Business;
using RalteRel.UI.Components.Pages.Suppliers;
using SuppliersPage = RalteRel.UI.Components.Pages.Suppliers.Index;
using TreasuryPage = RalteRel.UI.Components.Pages.Treasury.Index;

namespace RalteRel.Tests.Pages;

public class SupplierAndTreasuryPagesTests
{
    /// <summary>
    /// Services not registered on the bUnit context come from the host, so a registration added to
    /// ctx.Services later takes precedence over the host's.
    /// </summary>
    private static BunitContext Context(TestHost host)
    {
        var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(host.Services);
        return ctx;
    }

    /// <summary>
    /// Takes the code column (cell 1) of each row and sorts it, so the assertions do not depend on
    /// the page's row order.
    /// </summary>
    private static string[] Codes(IRenderedComponent<SuppliersPage> cut) =>
        cut.FindAll("tbody tr").Select(r => r.Children[1].TextContent).Order().ToArray();

    [Fact]
    public async Task Supplier_list_searches_and_filters_creditors_and_inactive_only()
    {
        await using var host = await SellKit.StartAsync();
        // SUP-005 is deactivated before rendering, so the default list hides it and only the
        // inactive quick filter shows it.
        var stopped = await host.Db.Suppliers.SingleAsync(s => s.Code == "SUP-005");
        stopped.IsActive = false;
        await host.Db.SaveChangesAsync();
        await using var ctx = Context(host);
        var cut = ctx.Render<SuppliersPage>();
        // With no filter or search, the list shows the four active suppliers.
        cut.WaitForAssertion(() => Assert.Equal(["SUP-001", "SUP-002", "SUP-003", "SUP-004"], Codes(cut)));

        cut.Find("input.mx-search").Input("شاومي");
        cut.WaitForAssertion(() => Assert.Equal(["SUP-002"], Codes(cut)));
        // The search is cleared first so the quick filter alone decides the rows: filter 1 keeps
        // SUP-001, SUP-002 and SUP-004, and filter 2 keeps only the inactive SUP-005.
        cut.Find("input.mx-search").Input("");
        cut.FindAll("button.mx-quick-filter")[1].Click();
        cut.WaitForAssertion(() => Assert.Equal(["SUP-001", "SUP-002", "SUP-004"], Codes(cut)));
        cut.FindAll("button.mx-quick-filter")[2].Click();
        cut.WaitForAssertion(() => Assert.Equal(["SUP-005"], Codes(cut)));
    }

    /// <summary>The program's supplier service, whose first search answers only once Release is set.</summary>
    sealed class FirstSearchLate(ISupplierService inner) : ISupplierService
    {
        /// <summary>
        /// The test completes this to let the held first search return its result.
        /// </summary>
        public readonly TaskCompletionSource Release = new();
        /// <summary>
        /// Counts searches so that only the first waits on Release; later ones return as soon as
        /// the inner service answers.
        /// </summary>
        int _searches;
        public async Task<PagedResult<SupplierListItem>> SearchAsync(SupplierSearchQuery q, CancellationToken ct = default)
        {
            // The inner search runs at once, so the held result is the one fetched for the opening
            // query, only delivered late.
            var result = await inner.SearchAsync(q, ct);
            // Post-increment compares the old value: the first call sees 0 and waits, and each
            // later call sees 1 or more and passes straight through.
            if (_searches++ == 0) await Release.Task;
            return result;
        }
        public Task<SupplierDetail?> GetByIdAsync(Guid id, CancellationToken ct = default) => inner.GetByIdAsync(id, ct);
        public Task<Supplier?> GetEntityAsync(Guid id, CancellationToken ct = default) => inner.GetEntityAsync(id, ct);
        public Task<Result<Guid>> CreateAsync(CreateSupplierRequest req, CancellationToken ct = default) => inner.CreateAsync(req, ct);
        public Task<Result> UpdateAsync(UpdateSupplierRequest req, CancellationToken ct = default) => inner.UpdateAsync(req, ct);
        public Task<Result> DeleteAsync(Guid id, CancellationToken ct = default) => inner.DeleteAsync(id, ct);
        public Task<List<StatementLine>> GetStatementAsync(Guid id, DateRange range, CancellationToken ct = default) => inner.GetStatementAsync(id, range, ct);
        public Task<Result<Guid>> PaySupplierAsync(PaySupplierRequest req, CancellationToken ct = default) => inner.PaySupplierAsync(req, ct);
    }

    [Fact]
    public async Task Supplier_list_keeps_the_newer_search_when_the_older_answers_last()
    {
        await using var host = await SellKit.StartAsync();
        var late = new FirstSearchLate(host.Get<ISupplierService>());
        await using var ctx = Context(host);
        // Registered on the bUnit context, this wrapper wins over the host's ISupplierService,
        // because the host is only the fallback.
        ctx.Services.AddSingleton<ISupplierService>(late);
        var cut = ctx.Render<SuppliersPage>(); // its opening search (every supplier) is held

        cut.Find("input.mx-search").Input("شاومي");
        // The newer search completes and renders while the opening one is still held.
        cut.WaitForAssertion(() => Assert.Equal(["SUP-002"], Codes(cut)));
        // The render count is noted before the release, so WaitForState waits for the render the
        // late answer causes; the final assertion then shows that this render did not bring back
        // the full list.
        var renders = cut.RenderCount;
        late.Release.SetResult();
        cut.WaitForState(() => cut.RenderCount > renders);

        Assert.Equal(["SUP-002"], Codes(cut));
    }

    [Fact]
    public async Task New_supplier_form_creates_the_supplier_and_opens_it()
    {
        await using var host = await SellKit.StartAsync();
        await using var ctx = Context(host);
        var cut = ctx.Render<SupplierForm>();
        // Waits for the form's inputs to render before typing into them.
        cut.WaitForElements("form input");

        // Input 1 is the name and input 2 the phone, as the values read back from the saved
        // supplier show.
        cut.FindAll("form input")[1].Input("سامسونج مصر");
        cut.FindAll("form input")[2].Input("+201012349999");
        cut.Find("form").Submit();

        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // Saving is asynchronous, so the test waits for navigation to the new supplier's page
        // before reading the database.
        cut.WaitForAssertion(() => Assert.StartsWith("http://localhost/suppliers/", nav.Uri));
        // A new scope gets a fresh database context that reads the row the page's context saved.
        using var scope = host.NewScope();
        var saved = await scope.ServiceProvider.GetRequiredService<RalteRelDbContext>().Suppliers.SingleAsync(s => s.NameAr == "سامسونج مصر");
        // The phone is compared in its E164 form, which here equals the typed text.
        Assert.Equal(($"http://localhost/suppliers/{saved.Id}", "+201012349999"), (nav.Uri, saved.Phone?.E164));
    }

    [Fact]
    public async Task Edit_supplier_form_loads_the_supplier_and_saves_changes()
    {
        await using var host = await SellKit.StartAsync();
        var id = (await host.Db.Suppliers.SingleAsync(s => s.Code == "SUP-003")).Id;
        await using var ctx = Context(host);
        var cut = ctx.Render<SupplierForm>(p => p.Add(x => x.Id, id));
        // Waiting for the stored name in input 1 makes sure the supplier has loaded before the
        // fields are edited.
        cut.WaitForAssertion(() => Assert.Equal("أنكر للتجارة", cut.FindAll("form input")[1].GetAttribute("value")));

        cut.FindAll("form input")[1].Input("أنكر مصر");
        // Input 5 is the notes field, read back below as Notes.
        cut.FindAll("form input")[5].Input("يورد الكابلات");
        cut.Find("form").Submit();

        cut.WaitForAssertion(() => Assert.Equal($"http://localhost/suppliers/{id}", ctx.Services.GetRequiredService<NavigationManager>().Uri));
        using var scope = host.NewScope();
        var saved = await scope.ServiceProvider.GetRequiredService<RalteRelDbContext>().Suppliers.SingleAsync(s => s.Id == id);
        // Code and phone were not touched and must survive the save, while name and notes take the
        // new values.
        Assert.Equal(("SUP-003", "أنكر مصر", "+201212346003", "يورد الكابلات"), (saved.Code, saved.NameAr, saved.Phone?.E164, saved.Notes));
    }

    /// <summary>
    /// Each case clicks header button 0, 1 or 2 and expects an entry with the listed direction,
    /// source and notes; in the transfer case the page is expected to add the notes prefix itself.
    /// </summary>
    [Theory]
    [InlineData(0, CashDirection.In, CashSource.Manual, "إيداع المالك")]
    [InlineData(1, CashDirection.Out, CashSource.Manual, "سحب شخصي")]
    [InlineData(2, CashDirection.Out, CashSource.BankTransfer, "تحويل لـ البنك الأهلي")]
    public async Task Treasury_entry_reaches_the_cash_book(int button, CashDirection direction, CashSource source, string notes)
    {
        await using var host = await SellKit.StartAsync();
        // A cash sale of 296.40 gives the cash book a row, so the test can wait for the page to
        // finish loading before clicking.
        await SellKit.SellAsync(host, null, [("SKU-9017", 1)], SellKit.Pay(PaymentMethod.Cash, 296.4m));
        await using var ctx = Context(host);
        var cut = ctx.Render<TreasuryPage>();
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tbody tr"), r => r.TextContent.Contains("296.40")));

        cut.FindAll(".mx-page-header button")[button].Click();
        cut.FindAll(".mx-dialog input")[0].Input("100");
        // For the transfer case the prefix is stripped before typing, since the saved notes are
        // expected to carry it in front of the typed text.
        cut.FindAll(".mx-dialog input")[1].Input(notes.Replace("تحويل لـ ", ""));
        cut.FindAll(".mx-dialog button")[1].Click();

        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tbody tr"), r => r.TextContent.Contains(notes) && r.TextContent.Contains("100.00")));
        // The dialog closes once the entry is saved.
        Assert.Empty(cut.FindAll(".mx-dialog"));
        using var scope = host.NewScope();
        // Excluding the Sale source skips the earlier sale's entry, so SingleAsync finds only the
        // entry the dialog made.
        var entry = await scope.ServiceProvider.GetRequiredService<RalteRelDbContext>().CashTransactions.SingleAsync(t => t.Source != CashSource.Sale);
        Assert.Equal((direction, source, 100m, notes), (entry.Direction, entry.Source, entry.Amount.Amount, entry.Notes));
    }
}
