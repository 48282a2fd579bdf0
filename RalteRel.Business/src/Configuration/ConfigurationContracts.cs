/*
 * Declares contracts for reading and updating shop settings, and for seeding categories chosen by
 * a shop type.
 */
using RalteRel.Core.Common;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Configuration;

public interface ISettingsService
{
    Task<ShopSettingsDto> GetAsync(CancellationToken ct = default);
    Task<Result> UpdateAsync(UpdateShopSettingsRequest req, CancellationToken ct = default);
}

public interface IDomainSeeder
{
    Task SeedCategoriesAsync(ShopType type, CancellationToken ct = default);
}
