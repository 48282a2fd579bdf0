/*
 * Inserts a shop type's default categories through the category service, skipping names the
 * database already holds. The profile comes from DomainCatalog, and a missing profile ends the
 * call after a log line. Existing Arabic names are loaded once, up front. Each profile name is
 * then either skipped or sent to CreateAsync, with its list position as its display order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Products;
using RalteRel.Data;
using RalteRel.Shared.Domains;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Configuration;

/// <summary>
/// Idempotent seeder. Looks up the
/// <see cref="DomainProfile"/> for the chosen <see cref="ShopType"/> and
/// inserts its default categories (skipping Arabic-name duplicates already
/// present). Safe to call repeatedly.
/// </summary>
public sealed class DomainSeeder : IDomainSeeder
{
    private readonly RalteRelDbContext _db;
    private readonly ICategoryService _categories;
    private readonly ILogger<DomainSeeder> _logger;

    public DomainSeeder(RalteRelDbContext db, ICategoryService categories,
        ILogger<DomainSeeder> logger)
    {
        _db = db;
        _categories = categories;
        _logger = logger;
    }

    public async Task SeedCategoriesAsync(ShopType type, CancellationToken ct = default)
    {
        var profile = DomainCatalog.Find(type);
        if (profile is null)
        {
            _logger.LogInformation("No DomainProfile for {Type}; skipping category seed.", type);
            return;
        }

        var existing = await _db.Categories.AsNoTracking().Select(c => c.NameAr)
            .ToListAsync(ct);
        // Ordinal comparison counts only exact, case-sensitive matches as duplicates. Names
        // created inside this loop are not added to the set.
        var existingSet = new HashSet<string>(existing, StringComparer.Ordinal);

        var order = 0;
        foreach (var nameAr in profile.DefaultCategoriesAr)
        {
            if (existingSet.Contains(nameAr))
            {
                // The counter still advances on a skip, so display order follows list position.
                // For A, B, C with B already present, A gets 0 and C gets 2.
                order++;
                continue;
            }
            var req = new CreateCategoryRequest(
                NameAr: nameAr,
                Name: nameAr,
                ParentId: null,
                Icon: null,
                ColorHex: null,
                DisplayOrder: order);
            var result = await _categories.CreateAsync(req, ct);
            // A failed create is only logged. The loop goes on, and the next name still gets the
            // following order.
            if (!result.Success)
                _logger.LogWarning("Failed to seed category {Name} for {Type}: {Errors}",
                    nameAr, type, string.Join(" · ", result.Errors));
            order++;
        }

        _logger.LogInformation("Seeded {Count} default categories for {Type}.",
            profile.DefaultCategoriesAr.Count, type);
    }
}
