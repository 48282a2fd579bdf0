/*
 * Implements the product catalogue operations over the EF Core context: a filtered, sorted and
 * paged list with stock totals, detail lookups by id, code or barcode, and create, update, delete
 * and activation writes. Create and update pass ValidateAsync before any entity is changed, and
 * each write commits with one SaveChangesAsync and logs the current session's username. Stock
 * quantities come from InventoryQuantities, not from the product rows. Listing therefore merges
 * them in memory before the stock filters, sorting and paging run. Helpers also suggest unused
 * product codes and produce the next in-store EAN-13 barcode.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Authentication;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;

namespace RalteRel.Business.Products;

public sealed class ProductService : IProductService
{
    private readonly RalteRelDbContext _db;
    /// <summary>
    /// Read only for its Username, which goes into the log line after each successful write.
    /// </summary>
    private readonly CurrentUserService _session;
    private readonly ILogger<ProductService> _logger;

    /// <summary>
    /// Limits enforced in ValidateAsync; all lengths are measured on the untrimmed input.
    /// </summary>
    private const int MaxNameLength = 200;
    private const int MaxCodeLength = 30;
    private const int MinCodeLength = 3;

    public ProductService(RalteRelDbContext db, CurrentUserService session, ILogger<ProductService> logger)
    {
        _db = db;
        _session = session;
        _logger = logger;
    }

    // ===== Search / list =====

    public async Task<PagedResult<ProductListItem>> SearchAsync(ProductSearchQuery query, CancellationToken ct = default)
    {
        // Out-of-range paging values are corrected rather than rejected: page 0 becomes 1, and a
        // page size of 0 or 1000 becomes 1 or 500.
        var page = Math.Max(1, query.Page);
        var pageSize = Math.Clamp(query.PageSize, 1, 500);

        var productsQ = _db.Products.AsNoTracking()
            .Include(p => p.Category)
            .AsQueryable();

        if (!query.IncludeInactive)
            productsQ = productsQ.Where(p => p.IsActive);

        // Only applied when CategoryId has a value; a null category leaves every category in the
        // result.
        if (query.CategoryId is { } cat)
            productsQ = productsQ.Where(p => p.CategoryId == cat);

        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            // The trimmed text is matched as a substring of the code, the Arabic name or the
            // English name, and any one match keeps the product.
            var t = query.Text.Trim();
            productsQ = productsQ.Where(p =>
                EF.Functions.Like(p.Code, $"%{t}%") ||
                EF.Functions.Like(p.NameAr, $"%{t}%") ||
                (p.NameEn != null && EF.Functions.Like(p.NameEn, $"%{t}%")));
        }

        // Aggregate stock in a separate round-trip, then combine in memory.
        var qtyMap = await _db.InventoryQuantities.AsNoTracking()
            .GroupBy(iq => iq.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(x => (double)x.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => (decimal)x.Qty, ct);

        // Project to light rows. Stock totals are merged below.
        var rows = await productsQ
            .Select(p => new
            {
                p.Id, p.Code, p.Barcode, p.NameAr,
                CategoryName = p.Category != null ? p.Category.NameAr : null,
                p.CostPrice,
                p.SalePrice,
                p.MinStockLevel,
                p.IsActive
            })
            .ToListAsync(ct);

        // Stock filters (lowStock/outOfStock) can only be applied after the join above.
        IEnumerable<(ProductListItem Item, decimal Qty)> mapped = rows.Select(r =>
        {
            // Products with no inventory rows get no dictionary entry and are treated as holding
            // zero stock.
            var qty = qtyMap.TryGetValue(r.Id, out var v) ? v : 0m;
            var status = ComputeStatus(qty, r.MinStockLevel, r.IsActive);
            var item = new ProductListItem(
                r.Id, r.Code, r.Barcode?.Value, r.NameAr, r.CategoryName,
                qty, r.MinStockLevel, r.CostPrice, r.SalePrice, r.IsActive, status);
            return (item, qty);
        });

        // Both stock filters test the summed quantity only, so inactive products can pass them.
        // Setting both flags gives an empty result, since no quantity is both above zero and at
        // most zero.
        if (query.LowStockOnly)
            mapped = mapped.Where(x => x.Qty > 0 && x.Qty <= x.Item.MinStockLevel);
        if (query.OutOfStockOnly)
            mapped = mapped.Where(x => x.Qty <= 0);

        // Sorting after stock is known (stock isn't a SQL column).
        mapped = (query.OrderBy ?? "name") switch
        {
            "code"     => mapped.OrderBy(x => x.Item.Code),
            "qty"      => mapped.OrderBy(x => x.Qty),
            "qty-desc" => mapped.OrderByDescending(x => x.Qty),
            "price"    => mapped.OrderBy(x => x.Item.SalePrice.Amount),
            _          => mapped.OrderBy(x => x.Item.Name)
        };

        // Paging runs over the full filtered and sorted list, so total counts every match. With
        // page 3 and size 20 the first 40 items are skipped. A page past the end returns an empty
        // slice with the real total.
        var materialized = mapped.ToList();
        var total = materialized.Count;
        var slice = materialized
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => x.Item)
            .ToList();

        return new PagedResult<ProductListItem>(slice, total, page, pageSize);
    }

    /// <summary>
    /// Checks run in priority order, so an inactive product reports Inactive whatever its stock. A
    /// level of 0 disables Low: qty 3 with min 0 is InStock, while qty 5 with min 5 is Low.
    /// </summary>
    private static ProductStockStatus ComputeStatus(decimal qty, decimal minLevel, bool isActive)
    {
        if (!isActive)        return ProductStockStatus.Inactive;
        if (qty <= 0)          return ProductStockStatus.Out;
        if (minLevel > 0 && qty <= minLevel) return ProductStockStatus.Low;
        return ProductStockStatus.InStock;
    }

    // ===== Detail / lookups =====

    public Task<ProductDetail?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => LoadDetailAsync(p => p.Id == id, ct);

    /// <summary>
    /// The code is trimmed but otherwise compared exactly as given.
    /// </summary>
    public Task<ProductDetail?> GetByCodeAsync(string code, CancellationToken ct = default)
        => LoadDetailAsync(p => p.Code == code.Trim(), ct);

    public Task<ProductDetail?> GetByBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        // Blank or unparsable input short-circuits to null without querying the database, which is
        // the same answer as an unknown barcode.
        if (string.IsNullOrWhiteSpace(barcode)) return Task.FromResult<ProductDetail?>(null);
        if (!Barcode.TryParse(barcode.Trim(), out var bc)) return Task.FromResult<ProductDetail?>(null);
        return LoadDetailAsync(p => p.Barcode == bc, ct);
    }

    private async Task<ProductDetail?> LoadDetailAsync(System.Linq.Expressions.Expression<Func<Product, bool>> predicate, CancellationToken ct)
    {
        var p = await _db.Products.AsNoTracking()
            .Include(x => x.Category)
            .Include(x => x.BaseUnit)
            .Include(x => x.Properties)
            .FirstOrDefaultAsync(predicate, ct);
        // The stock query only runs once a product has matched.
        if (p == null) return null;

        // One row per warehouse holding the product. A missing warehouse is shown with a dash in
        // place of its name.
        var qty = await _db.InventoryQuantities.AsNoTracking()
            .Where(iq => iq.ProductId == p.Id)
            .Include(iq => iq.Warehouse)
            .Select(iq => new ProductWarehouseQty(iq.WarehouseId, iq.Warehouse != null ? iq.Warehouse.NameAr : "—", iq.Quantity))
            .ToListAsync(ct);

        // ToDictionary throws if two stored properties share a name.
        var props = p.Properties.ToDictionary(x => x.PropertyName, x => x.PropertyValue);

        return new ProductDetail(
            p.Id, p.Code, p.Barcode?.Value, p.NameAr, p.NameEn,
            p.CategoryId, p.Category?.NameAr,
            p.BaseUnitId, p.BaseUnit?.NameAr,
            p.CostPrice, p.SalePrice, p.MinStockLevel,
            p.Description, p.ImagePath, p.IsActive,
            props, qty);
    }

    // ===== Writes =====

    public async Task<Result<Guid>> CreateAsync(CreateProductRequest req, CancellationToken ct = default)
    {
        // Validation runs before anything is built, and a non-empty list returns every error at
        // once and saves nothing.
        var errors = await ValidateAsync(req.Code, req.NameAr, req.Barcode, req.MinStockLevel, req.CostPrice, req.SalePrice, req.CategoryId, req.BaseUnitId, excludingId: null, ct);
        if (errors.Count > 0) return Result<Guid>.Fail(errors);

        var product = new Product
        {
            Code = req.Code.Trim(),
            Barcode = string.IsNullOrWhiteSpace(req.Barcode) ? null : Barcode.Parse(req.Barcode),
            NameAr = req.NameAr.Trim(),
            NameEn = string.IsNullOrWhiteSpace(req.NameEn) ? null : req.NameEn.Trim(),
            CategoryId = req.CategoryId,
            BaseUnitId = req.BaseUnitId,
            CostPrice = req.CostPrice,
            SalePrice = req.SalePrice,
            MinStockLevel = req.MinStockLevel,
            Description = string.IsNullOrWhiteSpace(req.Description) ? null : req.Description.Trim(),
            ImagePath = req.ImagePath,
            IsActive = true
        };

        // Properties with blank values are skipped, so an empty field in the request does not
        // create a row.
        if (req.Properties != null)
        {
            foreach (var kv in req.Properties.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)))
            {
                product.Properties.Add(new ProductProperty
                {
                    PropertyName = kv.Key,
                    PropertyValue = kv.Value.Trim()
                });
            }
        }

        _db.Products.Add(product);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Product {Code} created by {User}.", product.Code, _session.Username);

        // The id is read only after the save has completed.
        return Result<Guid>.Ok(product.Id);
    }

    public async Task<Result> UpdateAsync(UpdateProductRequest req, CancellationToken ct = default)
    {
        var product = await _db.Products.Include(p => p.Properties).FirstOrDefaultAsync(p => p.Id == req.Id, ct);
        // The not-found result is returned before validation, so a missing id never triggers the
        // database checks.
        if (product == null) return Result.Fail("المنتج غير موجود.");

        // Passing the product's own id keeps its current code from counting as a duplicate of
        // itself.
        var errors = await ValidateAsync(req.Code, req.NameAr, req.Barcode, req.MinStockLevel, req.CostPrice, req.SalePrice, req.CategoryId, req.BaseUnitId, excludingId: req.Id, ct);
        if (errors.Count > 0) return Result.Fail(errors);

        product.Code = req.Code.Trim();
        product.Barcode = string.IsNullOrWhiteSpace(req.Barcode) ? null : Barcode.Parse(req.Barcode);
        product.NameAr = req.NameAr.Trim();
        product.NameEn = string.IsNullOrWhiteSpace(req.NameEn) ? null : req.NameEn.Trim();
        product.CategoryId = req.CategoryId;
        product.BaseUnitId = req.BaseUnitId;
        product.CostPrice = req.CostPrice;
        product.SalePrice = req.SalePrice;
        product.MinStockLevel = req.MinStockLevel;
        product.Description = string.IsNullOrWhiteSpace(req.Description) ? null : req.Description.Trim();
        // IsActive is not part of the request; activation changes only through ToggleActiveAsync.
        product.ImagePath = req.ImagePath;

        // Replace the property bag wholesale.
        foreach (var removed in product.Properties.ToList())
            _db.ProductProperties.Remove(removed);
        // Each old row is marked for deletion through the DbSet and the collection is emptied, so
        // the new set fully replaces the old. This includes names whose new value is blank.
        product.Properties.Clear();
        if (req.Properties != null)
        {
            foreach (var kv in req.Properties.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)))
            {
                product.Properties.Add(new ProductProperty
                {
                    ProductId = product.Id,
                    PropertyName = kv.Key,
                    PropertyValue = kv.Value.Trim()
                });
            }
        }

        // Field changes, property removals and additions are all committed by this single save.
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Product {Code} updated by {User}.", product.Code, _session.Username);
        return Result.Ok();
    }

    public async Task<Result> SoftDeleteAsync(Guid id, CancellationToken ct = default)
    {
        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (product == null) return Result.Fail("المنتج غير موجود.");

        // Refuse deletion while the product has recorded inventory movements.
        var hasMovements = await _db.InventoryMovements.IgnoreQueryFilters().AnyAsync(m => m.ProductId == id, ct);
        // Query filters are bypassed, so any movement row for the product blocks removal and
        // returns a failure with nothing changed.
        if (hasMovements)
            return Result.Fail("لا يمكن حذف المنتج — له حركات مسجّلة. أوقفه بدلاً من حذفه.");

        _db.Products.Remove(product);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Product {Code} soft-deleted by {User}.", product.Code, _session.Username);
        return Result.Ok();
    }

    public async Task<Result> ToggleActiveAsync(Guid id, CancellationToken ct = default)
    {
        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (product == null) return Result.Fail("المنتج غير موجود.");
        // Flips the flag on each call, so two calls restore the original state.
        product.IsActive = !product.IsActive;
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Product {Code} IsActive set to {State} by {User}.", product.Code, product.IsActive, _session.Username);
        return Result.Ok();
    }

    // ===== Auto-generation =====

    public async Task<IReadOnlyList<string>> SuggestCodesAsync(string? prefix, CancellationToken ct = default)
    {
        // Without a prefix the seed is PRD. A given prefix is trimmed and upper-cased, so "ab "
        // becomes "AB".
        var seed = string.IsNullOrWhiteSpace(prefix) ? "PRD" : prefix.Trim().ToUpperInvariant();

        var existing = await _db.Products.AsNoTracking()
            .Where(p => p.Code.StartsWith(seed))
            .Select(p => p.Code)
            .ToListAsync(ct);
        // Existing codes are compared ignoring case. Adding each candidate to the same set also
        // stops the three results from repeating one another.
        var taken = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);

        var results = new List<string>(capacity: 3);
        var rng = new Random();
        // Draws repeat until three unused codes exist; each has the form seed, hyphen, six
        // characters, such as PRD-K7M2QX.
        while (results.Count < 3)
        {
            var candidate = seed + "-" + RandomChars(rng, 6);
            if (taken.Add(candidate)) results.Add(candidate);
        }
        return results;
    }

    public async Task<string?> GenerateBarcodeAsync(CancellationToken ct = default)
    {
        // EAN-13 with the in-store "200" prefix; the sequence continues from
        // the highest in-store number already given, so removed barcodes never bring it back.
        var lastSeq = (await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.Barcode != null)
            .Select(p => p.Barcode!.Value)
            .ToListAsync(ct))
            .Where(b => b.Kind == BarcodeKind.Ean13 && b.Value.StartsWith("200"))
            .Select(b => int.Parse(b.Value[3..12])).DefaultIfEmpty().Max();

        // Ten sequence numbers in a row are tried, starting right after the highest one in use.
        // If all ten are taken, the method throws rather than returning null.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // Example: with 2000000000411 the highest in-store barcode, the first attempt is 42, so
            // the body is "200" followed by "000000042", which gives 12 digits before the check digit.
            var seq = lastSeq + attempt + 1;
            // DefaultIfEmpty makes lastSeq 0 when no in-store barcode exists, so the first body is
            // "200000000001".
            var body = "200" + seq.ToString().PadLeft(9, '0');
            var check = Barcode.ComputeCheckDigit(body);
            var candidate = body + check.ToString();
            // Both the format check and a database lookup that ignores query filters must pass
            // before a candidate is returned.
            if (Barcode.IsValid(candidate) && !await BarcodeTakenAsync(candidate, ct))
                return candidate;
        }
        throw new InvalidOperationException("Could not generate a unique EAN-13.");
    }

    private async Task<bool> BarcodeTakenAsync(string code, CancellationToken ct)
    {
        // A string that does not parse is reported as not taken.
        if (!Barcode.TryParse(code, out var bc)) return false;
        return await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .AnyAsync(p => p.Barcode == bc, ct);
    }

    private static string RandomChars(Random rng, int n)
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // no I/O/0/1 to avoid confusion
        // The buffer lives on the stack for the loop and is copied into the returned string.
        Span<char> buf = stackalloc char[n];
        for (var i = 0; i < n; i++) buf[i] = alphabet[rng.Next(alphabet.Length)];
        return new string(buf);
    }

    // ===== Validation =====

    private async Task<List<string>> ValidateAsync(
        string code, string nameAr, string? barcode, decimal minStock,
        Money cost, Money sale,
        Guid categoryId, Guid baseUnitId, Guid? excludingId, CancellationToken ct)
    {
        // Errors are collected rather than returned early, so one call reports every failing
        // field.
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(code)) errors.Add("كود المنتج مطلوب.");
        else
        {
            // Length is checked on the raw input, before trimming.
            if (code.Length is < MinCodeLength or > MaxCodeLength)
                errors.Add($"كود المنتج يجب أن يكون بين {MinCodeLength} و {MaxCodeLength} حرفاً.");
            else if (!IsValidCode(code))
                errors.Add("كود المنتج يقبل الحروف اللاتينية والأرقام والشُرَط فقط.");
            else
            {
                var trimmed = code.Trim();
                var dupe = await _db.Products.AsNoTracking()
                    .Where(p => p.Code == trimmed && (excludingId == null || p.Id != excludingId))
                    .AnyAsync(ct);
                if (dupe) errors.Add("الكود مستخدم بالفعل.");
            }
        }

        // The name must be 2 to MaxNameLength characters, counted before trimming.
        if (string.IsNullOrWhiteSpace(nameAr)) errors.Add("اسم المنتج مطلوب.");
        else if (nameAr.Length is < 2 or > MaxNameLength) errors.Add($"اسم المنتج يجب أن يكون بين 2 و {MaxNameLength} حرفاً.");

        // A blank barcode is allowed and means the product has none.
        if (!string.IsNullOrWhiteSpace(barcode) && !Barcode.IsValid(barcode))
            errors.Add("صيغة الباركود غير صحيحة.");

        if (minStock < 0) errors.Add("الحد الأدنى للتنبيه يجب أن يكون صفراً أو أكثر.");
        if (cost.Amount < 0) errors.Add("سعر التكلفة يجب أن يكون صفراً أو أكثر.");
        if (sale.Amount < 0) errors.Add("سعر البيع يجب أن يكون صفراً أو أكثر.");

        // An empty Guid means nothing was chosen and gets its own message. Any other id is looked
        // up, so each reference fails with exactly one message.
        if (categoryId == Guid.Empty) errors.Add("اختر تصنيفاً.");
        else if (!await _db.Categories.AsNoTracking().AnyAsync(c => c.Id == categoryId, ct))
            errors.Add("التصنيف المحدد غير موجود.");

        if (baseUnitId == Guid.Empty) errors.Add("اختر وحدة قياس.");
        else if (!await _db.UnitsOfMeasure.AsNoTracking().AnyAsync(u => u.Id == baseUnitId, ct))
            errors.Add("الوحدة المحددة غير موجودة.");

        return errors;
    }

    /// <summary>
    /// Accepts letters, digits, hyphen, dot and underscore. An empty string returns true, but
    /// ValidateAsync rejects blank codes before calling it.
    /// </summary>
    private static bool IsValidCode(string s)
    {
        foreach (var c in s)
        {
            if (!char.IsLetterOrDigit(c) && c is not ('-' or '.' or '_'))
                return false;
        }
        return true;
    }
}
