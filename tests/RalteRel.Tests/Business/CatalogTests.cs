/*
 * Checks the product, category and unit-of-measure services against a TestHost, seeded with
 * samples in every test except the units test. Each test takes ids from seeded rows straight from
 * the context, changes stock or adds movements there when needed, then calls the services and
 * compares lists, stock statuses and the exact error lists returned. The sample data the
 * assertions lean on has ten products matching "SKU-900", ten products in Mobiles, five root
 * categories and one warehouse. The bare seed has six units.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteRel.Business.Products;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Tests.Business;

public class CatalogTests
{
    /// <summary>
    /// SingleAsync throws unless exactly one category is named Mobiles and exactly one unit has
    /// code PCS.
    /// </summary>
    static async Task<(Guid Category, Guid Unit)> Refs(TestHost host) =>
        ((await host.Db.Categories.SingleAsync(c => c.Name == "Mobiles")).Id, (await host.Db.UnitsOfMeasure.SingleAsync(u => u.Code == "PCS")).Id);

    /// <summary>
    /// Gives a valid request by default. The second price is the sale price, as the update test
    /// reads back, and the spaces around the description show trimming.
    /// </summary>
    static CreateProductRequest NewProduct((Guid Category, Guid Unit) r, string code = "NEW-1", string barcode = "",
        IReadOnlyDictionary<string, string>? props = null) =>
        new(code, barcode, "منتج جديد", "New", r.Category, r.Unit, Money.EGP(10), Money.EGP(15), 2, " وصف ", null, props);

    /// <summary>
    /// Overwrites the quantity in the product's single inventory row and saves, and the searches
    /// below read these quantities back.
    /// </summary>
    static async Task SetStock(TestHost host, string code, decimal qty)
    {
        var product = await host.Db.Products.SingleAsync(p => p.Code == code);
        (await host.Db.InventoryQuantities.SingleAsync(q => q.ProductId == product.Id)).Quantity = qty;
        await host.Db.SaveChangesAsync();
    }

    [Fact]
    public async Task Search_pages_filters_and_reports_stock_status()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var products = host.Get<IProductService>();
        await SetStock(host, "SKU-9000", 0);
        await SetStock(host, "SKU-9001", 1);
        await SetStock(host, "SKU-9002", 3);
        // SKU-9003 becomes inactive, so default searches skip it.
        await products.ToggleActiveAsync((await host.Db.Products.SingleAsync(p => p.Code == "SKU-9003")).Id);

        var page = await products.SearchAsync(new ProductSearchQuery { Text = "SKU-900", OrderBy = "code", PageSize = 2 });
        // Ten products match "SKU-900", and with 9003 inactive the default count is 9.
        Assert.Equal(9, page.TotalCount);
        Assert.Equal(["SKU-9000", "SKU-9001"], page.Items.Select(i => i.Code));
        // Ordered by code at two per page, page one holds 9000 with quantity 0, shown as Out, and
        // 9001 with quantity 1, shown as Low.
        Assert.Equal([ProductStockStatus.Out, ProductStockStatus.Low], page.Items.Select(i => i.Status));
        Assert.Equal(0m, page.Items[0].QuantityOnHand);

        // Pages count from 1, so page 2 of size 2 with inactive products included holds the third
        // and fourth codes.
        var all = await products.SearchAsync(new ProductSearchQuery { Text = "SKU-900", OrderBy = "code", IncludeInactive = true, Page = 2, PageSize = 2 });
        Assert.Equal(10, all.TotalCount);
        // 9002 has quantity 3 and is in stock. The inactive 9003 shows Inactive rather than a
        // stock level.
        Assert.Equal([ProductStockStatus.InStock, ProductStockStatus.Inactive], all.Items.Select(i => i.Status));

        var low = (await products.SearchAsync(new ProductSearchQuery { LowStockOnly = true, PageSize = 100 })).Items;
        Assert.Contains(low, i => i.Code == "SKU-9001");
        // Low means above zero and at most the minimum stock level, so a quantity of 0 is Out
        // rather than Low.
        Assert.All(low, i => Assert.True(i.Status == ProductStockStatus.Low && i.QuantityOnHand > 0 && i.QuantityOnHand <= i.MinStockLevel));
        var outOfStock = (await products.SearchAsync(new ProductSearchQuery { OutOfStockOnly = true, PageSize = 100 })).Items;
        Assert.Contains(outOfStock, i => i.Code == "SKU-9000");
        Assert.All(outOfStock, i => Assert.Equal(ProductStockStatus.Out, i.Status));
        // Counting inactive products, Mobiles holds all ten.
        Assert.Equal(10, (await products.SearchAsync(new ProductSearchQuery { CategoryId = (await Refs(host)).Category, IncludeInactive = true })).TotalCount);
    }

    [Fact]
    public async Task Product_is_found_by_id_barcode_and_code()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var products = host.Get<IProductService>();

        // Spaces around the code are trimmed before lookup.
        var byCode = await products.GetByCodeAsync(" SKU-9000 ");
        Assert.NotNull(byCode);
        Assert.Equal(("موبايلات", "قطعة"), (byCode.CategoryName, byCode.BaseUnitName));
        // The detail's single warehouse row carries the same quantity as the inventory table.
        Assert.Equal((await host.Db.InventoryQuantities.SingleAsync(q => q.ProductId == byCode.Id)).Quantity, byCode.WarehouseQuantities.Single().Quantity);
        // 6291041500213 is a valid EAN-13. Weights 1 and 3 over the first twelve digits sum to 57,
        // giving check digit 3.
        Assert.Equal(byCode.Id, (await products.GetByBarcodeAsync("6291041500213"))?.Id);
        Assert.Equal("SKU-9000", (await products.GetByIdAsync(byCode.Id))?.Code);

        // Ending in 4 breaks the check digit, and no product has this barcode.
        Assert.Null(await products.GetByBarcodeAsync("6291041500214"));
        Assert.Null(await products.GetByCodeAsync("SKU-0000"));
        Assert.Null(await products.GetByIdAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Product_is_created_and_updated_with_its_properties()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var products = host.Get<IProductService>();
        var refs = await Refs(host);

        // Property values are trimmed and blank ones dropped, so only Color = Red survives. The
        // description is trimmed too, and a new product starts active.
        var created = await products.CreateAsync(NewProduct(refs, props: new Dictionary<string, string> { ["Color"] = " Red ", ["Size"] = " " }));
        Assert.True(created.Success, string.Join(", ", created.Errors));
        var detail = await products.GetByIdAsync(created.Value);
        Assert.Equal(new Dictionary<string, string?> { ["Color"] = "Red" }, detail!.Properties);
        Assert.Equal(("وصف", true), (detail.Description, detail.IsActive));

        // The update sets every field, and the empty English name reads back as null.
        var update = new UpdateProductRequest(created.Value, "NEW-2", "6291041500510", "اسم آخر", "", refs.Category, refs.Unit,
            Money.EGP(11), Money.EGP(16), 0, null, null, new Dictionary<string, string> { ["Ram"] = "8GB" });
        Assert.True((await products.UpdateAsync(update)).Success);
        using var scope = host.NewScope();
        // The service comes from a new scope, not the instance that did the update.
        detail = await scope.ServiceProvider.GetRequiredService<IProductService>().GetByIdAsync(created.Value);
        Assert.Equal(("NEW-2", "6291041500510", "اسم آخر", null), (detail!.Code, detail.Barcode, detail.NameAr, detail.NameEn));
        Assert.Equal(Money.EGP(16), detail.SalePrice);
        // The property set is replaced as a whole, so Color is gone.
        Assert.Equal(new Dictionary<string, string?> { ["Ram"] = "8GB" }, detail.Properties);
    }

    [Fact]
    public async Task Invalid_product_is_refused_with_every_error()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var products = host.Get<IProductService>();
        var refs = await Refs(host);

        // The code SKU-9000 is taken, the barcode fails its check digit and the random category
        // does not exist. All three faults are reported together, each with its own message.
        var bad = await products.CreateAsync(NewProduct((Guid.NewGuid(), refs.Unit), code: "SKU-9000", barcode: "6291041500214"));
        Assert.Equal(["الكود مستخدم بالفعل.", "صيغة الباركود غير صحيحة.", "التصنيف المحدد غير موجود."], bad.Errors);
        // A two-letter code on an otherwise valid request gives exactly one error.
        Assert.Single((await products.CreateAsync(NewProduct(refs, code: "AB"))).Errors);
        // An unknown id is reported alone, and the empty fields of this request add no further
        // errors.
        Assert.Equal(["المنتج غير موجود."], (await products.UpdateAsync(new UpdateProductRequest(Guid.NewGuid(), "", "", "", "",
            Guid.Empty, Guid.Empty, Money.EGP(0), Money.EGP(0), 0, null, null, null))).Errors);
        var id = (await host.Db.Products.SingleAsync(p => p.Code == "SKU-9001")).Id;
        // Keeping its own code does not count as a duplicate. The remaining values give exactly
        // two errors.
        var own = new UpdateProductRequest(id, "SKU-9001", "", "اسم", null!, refs.Category, refs.Unit, Money.EGP(1), Money.EGP(-1), -1, null, null, null);
        Assert.Equal(2, (await products.UpdateAsync(own)).Errors.Count);
    }

    [Fact]
    public async Task Soft_delete_hides_the_product_but_is_refused_once_stock_moved()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var products = host.Get<IProductService>();
        // A freshly created product has no movements, so it can be soft-deleted.
        var id = (await products.CreateAsync(NewProduct(await Refs(host)))).Value;

        Assert.True((await products.SoftDeleteAsync(id)).Success);
        Assert.Null(await products.GetByIdAsync(id));
        // The row stays with IsDeleted set. Normal queries filter it out, and IgnoreQueryFilters
        // still finds it.
        Assert.True(await host.Db.Products.IgnoreQueryFilters().AnyAsync(p => p.Id == id && p.IsDeleted));

        var moved = await host.Db.Products.SingleAsync(p => p.Code == "SKU-9001");
        // One sale movement in the single seeded warehouse is enough to block deletion.
        host.Db.InventoryMovements.Add(new InventoryMovement { ProductId = moved.Id, WarehouseId = (await host.Db.Warehouses.SingleAsync()).Id,
            MovementType = MovementType.Sale, Quantity = -1, CostAtMovement = Money.EGP(1), MovementDate = DateTime.UtcNow });
        await host.Db.SaveChangesAsync();
        Assert.False((await products.SoftDeleteAsync(moved.Id)).Success);
        // The refused product is still returned by GetByIdAsync.
        Assert.NotNull(await products.GetByIdAsync(moved.Id));
    }

    [Fact]
    public async Task Toggle_active_flips_the_product_state()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var products = host.Get<IProductService>();
        // SKU-9005 starts active, so the first toggle turns it off.
        var id = (await host.Db.Products.SingleAsync(p => p.Code == "SKU-9005")).Id;

        Assert.True((await products.ToggleActiveAsync(id)).Success);
        Assert.False((await products.GetByIdAsync(id))!.IsActive);
        await products.ToggleActiveAsync(id);
        Assert.True((await products.GetByIdAsync(id))!.IsActive);
        // An unknown id reports failure.
        Assert.False((await products.ToggleActiveAsync(Guid.NewGuid())).Success);
    }

    [Fact]
    public async Task Suggested_codes_are_three_distinct_free_codes_with_the_prefix()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var products = host.Get<IProductService>();

        // The prefix is trimmed and upper-cased, then followed by a hyphen and six characters from
        // A-Z and 2-9.
        var codes = await products.SuggestCodesAsync(" sku ");
        Assert.Equal(3, codes.Distinct().Count());
        Assert.All(codes, c => Assert.Matches("^SKU-[A-Z2-9]{6}$", c));
        // Each suggested code is looked up to show it is free.
        foreach (var c in codes) Assert.Null(await products.GetByCodeAsync(c));
        // An empty prefix falls back to PRD.
        Assert.StartsWith("PRD-", (await products.SuggestCodesAsync("")).First());
    }

    [Fact]
    public async Task Generated_barcode_is_a_free_in_store_ean13()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var products = host.Get<IProductService>();

        var barcode = await products.GenerateBarcodeAsync();
        // An in-store code is 2, then the sequence padded to eleven digits, then the EAN-13 check
        // digit. Payload 200000000001 weighs 2 + 1×3 = 5, so the check digit is 5.
        Assert.Equal("2000000000015", barcode);
        Assert.Equal(BarcodeKind.Ean13, Barcode.Parse(barcode).Kind);

        // The 29th in-store barcode is taken by hand, so the sequence goes on past it.
        var refs = await Refs(host);
        // Sequence 29 is in use, so 30 follows: payload ...030 weighs 2 + 3 = 5, and the check
        // digit is 5.
        await products.CreateAsync(NewProduct(refs, barcode: "2000000000299"));
        // Generating does not store the barcode, so the loop below starts at 30 again.
        Assert.Equal("2000000000305", await products.GenerateBarcodeAsync());

        // Ten products get generated barcodes and ten others lose theirs: the next one still follows the highest.
        for (var i = 0; i < 10; i++)
            Assert.True((await products.CreateAsync(NewProduct(refs, $"GEN-{i}", (await products.GenerateBarcodeAsync())!))).Success);
        // GEN-0 to GEN-9 now hold sequences 30 to 39. Only SKU products are cleared here.
        foreach (var p in await host.Db.Products.Where(p => p.Barcode != null && p.Code.StartsWith("SKU-")).Take(10).ToListAsync())
            p.Barcode = null;
        await host.Db.SaveChangesAsync();
        // The highest in-store sequence is still 39, so next comes 40. Its payload weighs 2 + 4 =
        // 6, so the check digit is 4.
        Assert.Equal("2000000000404", await products.GenerateBarcodeAsync());
    }

    [Fact]
    public async Task Categories_are_listed_flat_and_as_a_tree_with_product_counts()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var categories = host.Get<ICategoryService>();
        var mobiles = (await Refs(host)).Category;
        // Names are trimmed and a blank color becomes null, as the flat list shows.
        var child = await categories.CreateAsync(new CreateCategoryRequest(" أندرويد ", "Android", mobiles, " ", null, 1));
        Assert.True(child.Success);

        var flat = await categories.GetFlatAsync();
        // The count is the five seeded roots plus the new child. The child has no products, while
        // Mobiles has ten.
        Assert.Equal(6, flat.Count);
        Assert.Equal(10, flat.Single(c => c.Id == mobiles).ProductCount);
        Assert.Equal(("أندرويد", null, 0), flat.Where(c => c.Id == child.Value).Select(c => (c.NameAr, c.ColorHex, c.ProductCount)).Single());

        var tree = await categories.GetTreeAsync();
        // The tree lists only the roots, in this order, with the child nested under Mobiles.
        Assert.Equal(["Mobiles", "Headphones", "Chargers & Cables", "Smart Watches", "Speakers"], tree.Select(n => n.Name));
        Assert.Equal(child.Value, tree[0].Children.Single().Id);

        Assert.Equal(["التصنيف الأب غير موجود."], (await categories.CreateAsync(new CreateCategoryRequest("س", "S", Guid.NewGuid(), null, null, 0))).Errors);
        // An empty Arabic name and a 121-character English name are reported as two separate
        // errors.
        Assert.Equal(2, (await categories.CreateAsync(new CreateCategoryRequest("", new string('x', 121), null, null, null, 0))).Errors.Count);
    }

    [Fact]
    public async Task Category_is_updated_in_place()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var categories = host.Get<ICategoryService>();
        var mobiles = (await Refs(host)).Category;

        Assert.True((await categories.UpdateAsync(new UpdateCategoryRequest(mobiles, "هواتف", "Phones", "#000000", "", 9))).Success);
        var node = (await categories.GetFlatAsync()).Single(c => c.Id == mobiles);
        // Names, color, icon and display order change, but the parent does not: the empty icon
        // reads back as null and Mobiles stays a root.
        Assert.Equal(("هواتف", "Phones", "#000000", null, 9, null), (node.NameAr, node.Name, node.ColorHex, node.Icon, node.DisplayOrder, node.ParentId));
        // An unknown id fails.
        Assert.False((await categories.UpdateAsync(new UpdateCategoryRequest(Guid.NewGuid(), "س", "S", null, null, 0))).Success);
    }

    [Fact]
    public async Task Category_moves_but_never_into_itself_or_its_own_branch()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var categories = host.Get<ICategoryService>();
        var top = (await Refs(host)).Category;
        var child = (await categories.CreateAsync(new CreateCategoryRequest("أ", "A", top, null, null, 0))).Value;
        var grandchild = (await categories.CreateAsync(new CreateCategoryRequest("ب", "B", child, null, null, 0))).Value;

        // Putting top under its own grandchild would form a loop.
        Assert.Equal(["لا يمكن نقل التصنيف لداخل أحد فروعه."], (await categories.MoveAsync(top, grandchild)).Errors);
        // Moving into itself and moving under an unknown parent are refused too.
        Assert.False((await categories.MoveAsync(child, child)).Success);
        Assert.False((await categories.MoveAsync(child, Guid.NewGuid())).Success);

        // With the grandchild moved to the root, it is no longer in top's branch, so top may then
        // go under it. Child stays under top.
        Assert.True((await categories.MoveAsync(grandchild, null)).Success);
        Assert.True((await categories.MoveAsync(top, grandchild)).Success);
        var tree = await categories.GetTreeAsync();
        // The grandchild is now a root whose only child is top.
        Assert.Equal(top, tree.Single(n => n.Id == grandchild).Children.Single().Id);
    }

    [Fact]
    public async Task Category_delete_is_refused_while_it_holds_products_or_children()
    {
        await using var host = await TestHost.CreateAsync(seedSamples: true);
        var categories = host.Get<ICategoryService>();
        var mobiles = (await Refs(host)).Category;
        var parent = (await categories.CreateAsync(new CreateCategoryRequest("أ", "A", null, null, null, 0))).Value;
        var child = (await categories.CreateAsync(new CreateCategoryRequest("ب", "B", parent, null, null, 0))).Value;

        // Mobiles holds ten products, and the single error names that count.
        Assert.Contains("10", (await categories.DeleteAsync(mobiles)).Errors.Single());
        // A category with a child is refused. Once the child is gone, the parent can be deleted.
        Assert.False((await categories.DeleteAsync(parent)).Success);
        Assert.True((await categories.DeleteAsync(child)).Success);
        Assert.True((await categories.DeleteAsync(parent)).Success);
        // Only the five seeded categories remain.
        Assert.Equal(5, (await categories.GetFlatAsync()).Count);
    }

    [Fact]
    public async Task Units_are_listed_and_created_with_a_unique_code()
    {
        // No samples here: the bare seed has six units.
        await using var host = await TestHost.CreateAsync();
        var units = host.Get<IUnitOfMeasureService>();

        // The code is trimmed and upper-cased to PACK and the Arabic name is trimmed.
        var created = await units.CreateAsync(new CreateUnitOfMeasureRequest(" pack ", " رزمة ", null));
        Assert.True(created.Success);
        var all = await units.GetAllAsync();
        Assert.Equal(7, all.Count);
        // The null third value shows as PACK in the list item.
        Assert.Equal(new UnitOfMeasureListItem(created.Value, "PACK", "رزمة", "PACK"), all.Single(u => u.Id == created.Value));
        // PACK is now taken, whatever the other names are.
        Assert.False((await units.CreateAsync(new CreateUnitOfMeasureRequest("PACK", "صندوق", "Pack"))).Success);
        // A blank Arabic name is refused.
        Assert.False((await units.CreateAsync(new CreateUnitOfMeasureRequest("X", " ", null))).Success);
    }
}
