using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Configuration;
using RalteRel.Data;
using RalteRel.Shared.Domains;
using RalteRel.Shared.Enums;

namespace RalteRel.UI.Components.Pages;

/// <summary>
/// First-run wizard that Home sends to until it is done: the shop's name and type, the type's
/// default categories, then the dashboard.
/// </summary>
public partial class FirstRun
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILogger<FirstRun> Logger { get; set; } = default!;
    [Inject] private ISettingsService  SettingsSvc { get; set; } = default!;
    [Inject] private IDomainSeeder     Seeder { get; set; } = default!;
    [Inject] private RalteRelDbContext Db { get; set; } = default!;

    private bool _busy;
    private string? _error;
    private string _shopName = string.Empty;
    private ShopType _shopType = DomainCatalog.All[0].Type;

    private async Task Save()
    {
        _busy = true; _error = null;
        try
        {
            // The fields this page does not ask for are saved back as they are.
            var s = await SettingsSvc.GetAsync();
            var res = await SettingsSvc.UpdateAsync(new UpdateShopSettingsRequest(
                _shopName, s.CurrencyCode, s.Locale, s.Timezone, s.TaxRatePercent,
                s.ShopAddress, s.ShopPhone, _shopType));
            if (!res.Success) { _error = string.Join(" · ", res.Errors); return; }

            await Seeder.SeedCategoriesAsync(_shopType);
            (await Db.Settings.FirstAsync()).FirstRunCompleted = true;
            await Db.SaveChangesAsync();
            Nav.NavigateTo("/dashboard", replace: true);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "First-run setup failed.");
            _error = "حدث خطأ.";
        }
        finally { _busy = false; }
    }
}
