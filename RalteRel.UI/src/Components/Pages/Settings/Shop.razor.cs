/*
 * Blazor page at /settings/shop that loads the shop settings from the settings service into
 * private fields when it initializes, then sends those fields back as an update request when Save
 * runs. _loading covers the initial load and _busy covers a save; _error and _success hold the
 * outcome message of the most recent action. Exceptions are logged and replaced by a fixed message
 * instead of propagating.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using RalteRel.Business.Configuration;

namespace RalteRel.UI.Components.Pages.Settings;

[Route("/settings/shop")]
public partial class Shop
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILogger<Shop>     Logger { get; set; } = default!;
    [Inject] private ISettingsService  SettingsSvc { get; set; } = default!;

    private bool _loading = true;
    private bool _busy;
    private string? _error;
    private string? _success;

    private string _shopName = string.Empty;
    /// <summary>
    /// These defaults stay in place if loading fails, and Save would then submit them.
    /// </summary>
    private string _currency = "EGP";
    private string _locale   = "ar-EG";
    private string _timezone = "Africa/Cairo";
    private decimal _taxRate;
    private string _address = string.Empty;
    private string _phone   = string.Empty;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var s = await SettingsSvc.GetAsync();
            _shopName = s.ShopName;
            _currency = s.CurrencyCode;
            _locale   = s.Locale;
            _timezone = s.Timezone;
            _taxRate  = s.TaxRatePercent;
            _address  = s.ShopAddress ?? string.Empty;
            _phone    = s.ShopPhone ?? string.Empty;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to load settings.");
            _error = "تعذّر تحميل الإعدادات.";
        }
        finally { _loading = false; }
    }

    private async Task Save()
    {
        // Clearing both messages first means only the current save's outcome is shown.
        _busy = true; _error = null; _success = null;
        try
        {
            var req = new UpdateShopSettingsRequest(
                ShopName:       _shopName,
                CurrencyCode:   _currency,
                Locale:         _locale,
                Timezone:       _timezone,
                TaxRatePercent: _taxRate,
                ShopAddress:    string.IsNullOrWhiteSpace(_address) ? null : _address,
                ShopPhone:      string.IsNullOrWhiteSpace(_phone) ? null : _phone,
                ShopType:       null);
            var res = await SettingsSvc.UpdateAsync(req);
            // Errors are joined for display, so ["a","b"] becomes "a · b". The early return leaves
            // _success null, and the finally block still resets _busy.
            if (!res.Success) { _error = string.Join(" · ", res.Errors); return; }
            _success = "تم الحفظ.";
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Save settings failed.");
            _error = "حدث خطأ.";
        }
        finally { _busy = false; }
    }
}
