/*
 * Fills an empty product catalog with demo data: categories, products, stock rows in the default
 * warehouse, customers and suppliers, each built from an inline tuple table. SeedAsync checks for
 * existing products and loads the PCS unit and default warehouse it depends on. It then calls the
 * private builders in order, saving after categories and again after products, so each later
 * builder reads Ids from rows already saved. The builders only add entities to the context, and
 * SeedAsync makes every SaveChangesAsync call. Products refer to categories by list index, and
 * stock levels come from one seeded random generator drawn once per product in catalog order.
 */
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.ValueObjects;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RalteRel.Data.Seeding;

/// <summary>
/// Seeds 30 phone-shop products, 5 categories, 10 customers, 5 suppliers, and
/// per-product inventory when no products exist. No invoices/transactions are created.
/// </summary>
public sealed class SampleDataSeeder
{
    private readonly RalteRelDbContext _db;
    private readonly ILogger<SampleDataSeeder> _logger;

    public SampleDataSeeder(RalteRelDbContext db, ILogger<SampleDataSeeder> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// The guard checks Products only, so data already present in customers, suppliers or
    /// categories does not stop a run when the product table is empty.
    /// </summary>
    public async Task SeedAsync(CancellationToken ct = default)
    {
        if (await _db.Products.AnyAsync(ct))
        {
            _logger.LogDebug("Sample data already present; skipping.");
            return;
        }

        // Both lookups throw InvalidOperationException rather than seeding partial data when a
        // prerequisite is missing; the exact unit code "PCS" and the IsDefault flag select the
        // rows.
        var pcs = await _db.UnitsOfMeasure.FirstOrDefaultAsync(u => u.Code == "PCS", ct)
            ?? throw new InvalidOperationException("Sample seeder requires the PCS unit; run SystemSeeder first.");
        var warehouse = await _db.Warehouses.FirstOrDefaultAsync(w => w.IsDefault, ct)
            ?? throw new InvalidOperationException("Sample seeder requires the default warehouse; run SystemSeeder first.");

        var categories = SeedCategories();
        // Categories are saved before SeedProducts reads each category's Id, so products link to
        // saved category rows.
        await _db.SaveChangesAsync(ct);

        var products = SeedProducts(categories, pcs.Id);
        // Products are saved before SeedInventory reads each product's Id for its stock row.
        await _db.SaveChangesAsync(ct);

        SeedInventory(products, warehouse.Id);
        SeedCustomers();
        SeedSuppliers();

        // Inventory, customers and suppliers go in together in this final save; if it fails, the
        // categories and products saved earlier stay in place.
        await _db.SaveChangesAsync(ct);
        // The customer and supplier counts in the message are fixed text, not counted from the
        // tables.
        _logger.LogInformation("Sample seed: {Cats} categories, {Prods} products, 10 customers, 5 suppliers.",
            categories.Count, products.Count);
    }

    /// <summary>
    /// Returns the categories in table order, which SeedProducts relies on when it indexes them as
    /// 0 to 4.
    /// </summary>
    private List<Category> SeedCategories()
    {
        (string NameAr, string NameEn, string Color, string Icon)[] defs =
        [
            ("موبايلات", "Mobiles", "#1E4972", "phone"),
            ("سماعات", "Headphones", "#2C6298", "headphones"),
            ("شواحن وكابلات", "Chargers & Cables", "#163655", "battery"),
            ("ساعات ذكية", "Smart Watches", "#0F2638", "watch"),
            ("مكبرات صوت", "Speakers", "#0A1825", "speaker"),
        ];
        var list = new List<Category>(defs.Length);
        for (var i = 0; i < defs.Length; i++)
        {
            var (ar, en, color, icon) = defs[i];
            // DisplayOrder is the one-based table position, so the first definition gets 1 and the
            // fifth gets 5.
            var c = new Category { Name = en, NameAr = ar, ColorHex = color, Icon = icon, DisplayOrder = i + 1 };
            _db.Categories.Add(c);
            list.Add(c);
        }
        return list;
    }

    /// <summary>
    /// The Cat column is a zero-based index into the categories list; a value outside 0 to 4 would
    /// throw ArgumentOutOfRangeException at categories[catIdx].
    /// </summary>
    private List<Product> SeedProducts(List<Category> categories, Guid pcsUnitId)
    {
        // (ar, en, barcode, cost, sale, categoryIndex) — phone-shop catalog (Egypt context, EGP).
        (string Ar, string En, string? Barcode, decimal Cost, decimal Sale, int Cat)[] catalog =
        [
            // Mobiles (0-9)
            ("سامسونج جالاكسي A55 256GB",      "Galaxy A55 256GB",     "6291041500213", 12500m, 14990m, 0),
            ("سامسونج جالاكسي A35 128GB",      "Galaxy A35 128GB",     "6291041500220",  9500m, 11490m, 0),
            ("شاومي ريدمي نوت 13",              "Redmi Note 13",         "6291041500237",  7800m,  9290m, 0),
            ("شاومي ريدمي 13",                  "Redmi 13",            "6291041500244",  5400m,  6490m, 0),
            ("ريلمي C67",                      "Realme C67",          "6291041500251",  5200m,  6190m, 0),
            ("ريلمي 12 برو",                     "Realme 12 Pro",       "6291041500268", 11200m, 12990m, 0),
            ("أوبو A78",                       "Oppo A78",            "6291041500275",  6800m,  8190m, 0),
            ("أوبو رينو 11",                     "Oppo Reno 11",         "6291041500282", 13500m, 15990m, 0),
            ("اونر X9b",                       "Honor X9b",           "6291041500299",  9800m, 11790m, 0),
            ("نوكيا G42",                      "Nokia G42",           "6291041500305",  5500m,  6790m, 0),
            ("سماعة بلوتوث JBL Tune 510BT",      "JBL Tune 510BT",     "6291041500312",   950m,  1290m, 1),
            ("سماعة بلوتوث JBL Tune Beam",        "JBL Tune Beam",      "6291041500329",  1850m,  2290m, 1),
            ("سماعة سلكية أنكر SoundCore",        "Anker SoundCore Wired", null,          220m,   320m, 1),
            ("ايربودز Anker Liberty 4",          "Anker Liberty 4",     "6291041500336",  3200m,  3990m, 1),
            ("سماعة Mi True Wireless",           "Mi True Wireless",   "6291041500343",   780m,   990m, 1),
            ("سماعة TKZN-ON",                   "TKZN-ON Wireless",    null,             450m,   650m, 1),
            ("شاحن سامسونج 25W USB-C",            "Samsung 25W USB-C",  "6291041500350",   280m,   390m, 2),
            ("كابل أنكر USB-C 2m",               "Anker USB-C Cable 2m", "6291041500367",   180m,   260m, 2),
            ("كابل لايتنينج Anker 1m",           "Anker Lightning 1m",  "6291041500374",   160m,   230m, 2),
            ("شاحن أنكر 65W GaN",                "Anker 65W GaN",      "6291041500381",  1100m,  1490m, 2),
            ("بطارية متنقلة 20K",                "Power Bank 20K",     "6291041500398",   720m,   990m, 2),
            ("بطارية متنقلة 10K",                "Power Bank 10K",     "6291041500404",   380m,   520m, 2),
            ("شاومي ريدمي ووتش 4",               "Redmi Watch 4",      "6291041500411",  1450m,  1890m, 3),
            ("شاومي مي باند 8",                 "Mi Band 8",          "6291041500428",   720m,   990m, 3),
            ("هواوي Band 9",                   "Huawei Band 9",     "6291041500435",   850m,  1190m, 3),
            ("اونر Choice Watch",              "Honor Choice Watch", "6291041500442",  1100m,  1490m, 3),
            ("JBL Flip 6",                     "JBL Flip 6",        "6291041500459",  3200m,  3990m, 4),
            ("JBL Go 3",                       "JBL Go 3",          "6291041500466",   850m,  1190m, 4),
            ("Anker Soundcore Mini",            "Anker Soundcore Mini","6291041500473",  600m,   850m, 4),
            ("Tronsmart Element T6",          "Tronsmart T6",      null,              780m,  1090m, 4),
        ];

        var list = new List<Product>(catalog.Length);
        // The postfix increment hands out the current value before adding one, so the 30 entries
        // get SKU-9000 through SKU-9029 in catalog order.
        var skuCounter = 9000; // SKU-9000 onwards.
        foreach (var (ar, en, barcode, cost, sale, catIdx) in catalog)
        {
            // A null barcode stays null, and any other value goes through Barcode.Parse. Prices
            // are always EGP regardless of the Settings currency. Category index 0 gets a minimum
            // stock of 1 and every other category gets 5.
            var p = new Product
            {
                Code = $"SKU-{skuCounter++}",
                NameAr = ar,
                NameEn = en,
                Barcode = barcode is not null ? Barcode.Parse(barcode) : null,
                CategoryId = categories[catIdx].Id,
                BaseUnitId = pcsUnitId,
                CostPrice = Money.EGP(cost),
                SalePrice = Money.EGP(sale),
                MinStockLevel = catIdx == 0 ? 1m : 5m,
                IsActive = true,
            };
            _db.Products.Add(p);
            list.Add(p);
        }
        return list;
    }

    /// <summary>
    /// Adds exactly one InventoryQuantity per product, all in the given warehouse, without saving.
    /// </summary>
    private void SeedInventory(List<Product> products, System.Guid warehouseId)
    {
        // The draws depend on the order of the products list, so reordering or inserting catalog
        // entries shifts the quantity every later product receives.
        var rng = new Random(42); // deterministic for repeatable dev environments.
        foreach (var p in products)
        {
            // Samsung Galaxy phones and the Realme 12 Pro get low stock; everything else higher.
            var quantity = p.NameAr.StartsWith("سامسونج") || p.NameAr.StartsWith("ريلمي 12") ? rng.Next(0, 3) : rng.Next(4, 25);
            _db.InventoryQuantities.Add(new InventoryQuantity
            {
                ProductId = p.Id,
                WarehouseId = warehouseId,
                Quantity = quantity,
            });
        }
    }

    /// <summary>
    /// Adds ten customers without saving. The Posted column becomes the opening CurrentBalance in
    /// EGP, with 0 meaning no balance, and LoyaltyPoints always starts at 0.
    /// </summary>
    private void SeedCustomers()
    {
        (string Code, string Ar, string Phone, string? Address, decimal Posted)[] defs =
        [
            ("CUS-001", "أحمد محمد",    "+201012345001", "القاهرة - مدينة نصر", 0m),
            ("CUS-002", "سارة عبدالله", "+201112345002", "الجيزة - الدقي",      150m),
            ("CUS-003", "محمد علي",    "+201212345003", "الإسكندرية - سموحة",   0m),
            ("CUS-004", "نهى حسن",   "+201512345004", "القاهرة - مصر الجديدة", 0m),
            ("CUS-005", "كريم إبراهيم","+201012345005", null,                   320m),
            ("CUS-006", "ياسمين فاروق","+201112345006", "المنصورة",             0m),
            ("CUS-007", "هاني صابر",   "+201212345007", "أسيوط",              0m),
            ("CUS-008", "ريم محمود",   "+201512345008", "الفيوم",              80m),
            ("CUS-009", "محل النور (جملة)","+201012345009","العاشر من رمضان",  1200m),
            ("CUS-010", "زبون نقدي",     "+201112345010", null,                0m),
        ];
        foreach (var (code, ar, phone, address, posted) in defs)
        {
            // Every phone string goes through PhoneNumber.Parse. Address can be null, as for two
            // of the entries.
            _db.Customers.Add(new Customer
            {
                Code = code,
                NameAr = ar,
                Phone = PhoneNumber.Parse(phone),
                Address = address,
                CurrentBalance = Money.EGP(posted),
                LoyaltyPoints = 0,
                IsActive = true,
            });
        }
    }

    /// <summary>
    /// Adds five suppliers without saving. Each Posted amount becomes CurrentBalance in EGP, and
    /// the entity takes the same shape as a customer without loyalty points.
    /// </summary>
    private void SeedSuppliers()
    {
        (string Code, string Ar, string Phone, string? Address, decimal Posted)[] defs =
        [
            ("SUP-001", "موزع سامسونج",     "+201012346001", "القاهرة - وسط البلد", 4200m),
            ("SUP-002", "موزع شاومي",       "+201112346002", "الجيزة - فيصل",      2100m),
            ("SUP-003", "أنكر للتجارة",   "+201212346003", "الإسكندرية - العامرية", 0m),
            ("SUP-004", "إكسس للموبايل",  "+201512346004", "القاهرة - عباس العقاد", 850m),
            ("SUP-005", "JBL مصر",       "+201012346005", "القاهرة - التجمع",   0m),
        ];
        foreach (var (code, ar, phone, address, posted) in defs)
        {
            _db.Suppliers.Add(new Supplier
            {
                Code = code,
                NameAr = ar,
                Phone = PhoneNumber.Parse(phone),
                Address = address,
                CurrentBalance = Money.EGP(posted),
                IsActive = true,
            });
        }
    }
}
