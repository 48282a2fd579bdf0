/*
 * Tests the database initializer and the data-layer rules behind it. A bare host must hold exactly
 * the base reference data, and running the initializer again must add no rows. A sample-seeded
 * host must add products, customers and suppliers. Removing a product must only flag it as
 * deleted, while the audit log records each change.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Entities.Catalog;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Data;

public class DbInitializerTests
{
    [Fact]
    public async Task New_database_is_created_and_seeded_once()
    {
        await using var host = await TestHost.CreateAsync();
        var db = host.Db;

        var admin = await db.Users.Include(u => u.Role).SingleAsync();
        Assert.Equal(("admin", "Admin", true), (admin.Username, admin.Role.NameEn, admin.ForceChangePassword));
        Assert.Equal(4, await db.Roles.CountAsync());
        // The admin role is granted every permission that exists.
        Assert.True(await db.RolePermissions.CountAsync(rp => rp.RoleId == admin.RoleId) == await db.Permissions.CountAsync());
        Assert.Equal(6, await db.UnitsOfMeasure.CountAsync());
        Assert.True((await db.Warehouses.SingleAsync()).IsDefault);
        Assert.Equal("EGP", (await db.Settings.SingleAsync()).CurrencyCode);
        Assert.Equal(14, await db.ExpenseCategories.CountAsync());
        Assert.Equal(32, await db.Accounts.CountAsync());
        Assert.Equal(0, await db.Products.CountAsync());

        var counts = await CountRowsAsync(db);
        // Runs the initializer a second time on the same database; the row counts must not change,
        // so seeding does not duplicate anything.
        await host.Get<DbInitializer>().RunAsync(seedSamples: false);
        Assert.Equal(counts, await CountRowsAsync(db));
    }

    [Fact]
    public async Task Samples_are_seeded_when_asked()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        Assert.Equal(30, await host.Db.Products.CountAsync());
        Assert.Equal(10, await host.Db.Customers.CountAsync());
        Assert.Equal(5, await host.Db.Suppliers.CountAsync());
    }

    [Fact]
    public async Task Deleted_product_is_hidden_but_kept_and_changes_are_audited()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var db = host.Db;
        var product = await db.Products.OrderBy(p => p.Code).FirstAsync();
        product.NameAr = "اسم جديد";
        await db.SaveChangesAsync();
        // Remove on a tracked product becomes a soft delete: the row remains with IsDeleted set,
        // and the default query filter hides it.
        db.Products.Remove(product);
        await db.SaveChangesAsync();

        Assert.False(await db.Products.AnyAsync(p => p.Id == product.Id));
        Assert.True((await db.Products.IgnoreQueryFilters().SingleAsync(p => p.Id == product.Id)).IsDeleted);

        var audit = await db.AuditLogs.Where(a => a.EntityId == product.Id).OrderBy(a => a.Timestamp).ToListAsync();
        // Only the last two entries are compared, so any earlier audit entries for this product do
        // not affect the test.
        Assert.Equal([AuditActionType.Update, AuditActionType.Delete], audit.Select(a => a.Action).TakeLast(2));
        Assert.Contains("اسم جديد", audit[^2].NewValuesJson);
        Assert.Contains(product.Code, audit[^1].OldValuesJson);
        Assert.Equal(nameof(Product), audit[^1].EntityName);
    }

    /// <summary>
    /// Counts the nine seeded tables in a fixed order, so two snapshots can be compared element by
    /// element.
    /// </summary>
    private static async Task<int[]> CountRowsAsync(RalteRelDbContext db) =>
    [
        await db.Users.CountAsync(), await db.Roles.CountAsync(), await db.Permissions.CountAsync(),
        await db.RolePermissions.CountAsync(), await db.UnitsOfMeasure.CountAsync(), await db.Warehouses.CountAsync(),
        await db.Settings.CountAsync(), await db.ExpenseCategories.CountAsync(), await db.Accounts.CountAsync(),
    ];
}
