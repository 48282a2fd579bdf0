/*
 * Reads and edits the single shop settings row. GetAsync maps that row to ShopSettingsDto, turning
 * the stored tax rate into a percent and the phone into its E.164 text, and throws when no row
 * exists. UpdateAsync validates the request and reports problems as a failed Result with an Arabic
 * message instead of throwing. It then assigns the fields to the tracked row and saves once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Core.Common;
using RalteRel.Core.ValueObjects;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Configuration;

/// <summary>Public read shape of the single <c>Settings</c> row.</summary>
public sealed record ShopSettingsDto(
    string ShopName,
    ShopType ShopType,
    string CurrencyCode,
    string Locale,
    string Timezone,
    decimal TaxRatePercent,
    string? ShopAddress,
    string? ShopPhone,
    DateOnly FiscalYearStart);

/// <summary>Editable subset of the shop settings.</summary>
public sealed record UpdateShopSettingsRequest(
    string ShopName,
    string CurrencyCode,
    string Locale,
    string Timezone,
    decimal TaxRatePercent,
    string? ShopAddress,
    string? ShopPhone,
    ShopType? ShopType = null);

public sealed class SettingsService : ISettingsService
{
    private readonly RalteRelDbContext _db;
    private readonly ILogger<SettingsService> _logger;

    public SettingsService(RalteRelDbContext db, ILogger<SettingsService> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<ShopSettingsDto> GetAsync(CancellationToken ct = default)
    {
        // A missing row is treated as a setup error here and throws, while UpdateAsync returns a
        // failed Result for the same case.
        var row = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("Settings row missing.");

        return new ShopSettingsDto(
            ShopName: row.ShopName,
            ShopType: row.ShopType,
            CurrencyCode: row.CurrencyCode,
            Locale: row.Locale,
            Timezone: row.Timezone,
            TaxRatePercent: row.TaxRate.AsPercent,
            ShopAddress: row.ShopAddress,
            ShopPhone: row.ShopPhone?.E164,
            FiscalYearStart: row.FiscalYearStart);
    }

    public async Task<Result> UpdateAsync(UpdateShopSettingsRequest req, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(req.ShopName)) return Result.Fail("اسم المحل مطلوب.");
        // Only the length is checked here. Case is normalized later, so "usd" is stored as "USD".
        if (req.CurrencyCode is null || req.CurrencyCode.Length != 3)
            return Result.Fail("كود العملة يجب أن يكون 3 حروف.");
        // The range is inclusive: 0 and 100 pass, while -0.5 or 100.01 fail.
        if (req.TaxRatePercent is < 0 or > 100m)
            return Result.Fail("نسبة الضريبة يجب أن تكون بين 0 و 100.");

        // The row is loaded with tracking, so the assignments below are written by the single
        // SaveChangesAsync call.
        var row = await _db.Settings.FirstOrDefaultAsync(ct);
        if (row is null) return Result.Fail("سجل الإعدادات غير موجود.");

        // The phone is checked before any other field is assigned, so a refused edit leaves the
        // tracked row as it was.
        if (string.IsNullOrWhiteSpace(req.ShopPhone))
            row.ShopPhone = null;
        else if (PhoneNumber.TryParse(req.ShopPhone, out var phone))
            row.ShopPhone = phone;
        else
            return Result.Fail("رقم الهاتف غير صحيح.");

        // Surrounding whitespace is trimmed, so "  My Shop " is stored as "My Shop".
        row.ShopName = req.ShopName.Trim();
        row.CurrencyCode = req.CurrencyCode.ToUpperInvariant();
        // Locale and timezone are stored exactly as given, with no validation.
        row.Locale = req.Locale;
        row.Timezone = req.Timezone;
        row.TaxRate = PercentageRate.FromPercent(req.TaxRatePercent);
        // A blank or whitespace-only address is stored as null rather than as an empty string.
        row.ShopAddress = string.IsNullOrWhiteSpace(req.ShopAddress) ? null : req.ShopAddress.Trim();
        // A null ShopType leaves the stored type unchanged.
        if (req.ShopType is { } type) row.ShopType = type;

        // Every validation failure returns before this point, so a rejected request persists
        // nothing.
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Settings updated. Shop={Name}, Currency={Currency}.",
            row.ShopName, row.CurrencyCode);
        return Result.Ok();
    }
}
