/*
 * Serves shop name, currency and locale from the App configuration section, looking each key up
 * again on every property read.
 */
using RalteRel.Core.Abstractions;
using Microsoft.Extensions.Configuration;

namespace RalteRel.UI.Bootstrap;

internal sealed class DefaultAppContext : IAppContext
{
    private readonly IConfiguration _configuration;

    public DefaultAppContext(IConfiguration configuration) => _configuration = configuration;

    /// <summary>
    /// A missing key returns null, which selects the fixed fallback instead.
    /// </summary>
    public string ShopName => _configuration["App:ShopName"] ?? "محل تجريبي";
    public string Currency => _configuration["App:Currency"] ?? "EGP";
    public string Locale => _configuration["App:Locale"] ?? "ar-EG";
}
