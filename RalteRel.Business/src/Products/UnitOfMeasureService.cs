/*
 * Lists and creates units of measure stored through the EF Core context. Reads are untracked and
 * sorted by Arabic name. Creation validates the input, normalizes the code to trimmed upper case,
 * rejects duplicates and saves a unit with conversion factor 1. Failures come back as Result
 * values rather than exceptions.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Catalog;
using RalteRel.Core.Entities.Inventory;
using RalteRel.Data;

namespace RalteRel.Business.Products;

// ============================================================================
// UnitOfMeasureService
// ============================================================================
public sealed record UnitOfMeasureListItem(Guid Id, string Code, string NameAr, string? NameEn);
public sealed record CreateUnitOfMeasureRequest(string Code, string NameAr, string? NameEn);

public sealed class UnitOfMeasureService : IUnitOfMeasureService
{
    private readonly RalteRelDbContext _db;
    public UnitOfMeasureService(RalteRelDbContext db) => _db = db;

    /// <summary>
    /// Projecting inside the query fetches only the four listed columns, and an empty table yields
    /// an empty list.
    /// </summary>
    public async Task<List<UnitOfMeasureListItem>> GetAllAsync(CancellationToken ct = default)
        => await _db.UnitsOfMeasure.AsNoTracking()
            .OrderBy(u => u.NameAr)
            .Select(u => new UnitOfMeasureListItem(u.Id, u.Code, u.NameAr, u.NameEn))
            .ToListAsync(ct);

    public async Task<Result<Guid>> CreateAsync(CreateUnitOfMeasureRequest req, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(req.Code)) return Result<Guid>.Fail("كود الوحدة مطلوب.");
        if (string.IsNullOrWhiteSpace(req.NameAr)) return Result<Guid>.Fail("الاسم بالعربية مطلوب.");

        // Normalizing before the duplicate lookup makes differently typed codes collide, for
        // example " kg " becomes "KG" and matches a stored "KG".
        var code = req.Code.Trim().ToUpperInvariant();
        var exists = await _db.UnitsOfMeasure.AsNoTracking().AnyAsync(u => u.Code == code, ct);
        if (exists) return Result<Guid>.Fail("كود الوحدة مستخدم بالفعل.");

        var entity = new UnitOfMeasure
        {
            Code = code,
            NameAr = req.NameAr.Trim(),
            NameEn = string.IsNullOrWhiteSpace(req.NameEn) ? code : req.NameEn.Trim(),
            ConversionFactor = 1m
        };
        _db.UnitsOfMeasure.Add(entity);
        await _db.SaveChangesAsync(ct);
        return Result<Guid>.Ok(entity.Id);
    }
}
