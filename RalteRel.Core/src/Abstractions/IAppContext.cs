/*
 * Read-only shop settings: its name, currency and locale.
 */
namespace RalteRel.Core.Abstractions;

public interface IAppContext
{
    string ShopName { get; }
    string Currency { get; }
    string Locale { get; }
}
