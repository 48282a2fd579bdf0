namespace RalteRel.Core.ValueObjects;

/// <summary>
/// Static metadata for country calling codes and mobile-number shape,
/// covering the seven supported countries.
/// </summary>
public static class CountryDialing
{
    /// <summary>The E.164 country calling code (digits only, no plus sign).</summary>
    public static string Code(Country country) => country switch
    {
        Country.Egypt              => "20",
        Country.SaudiArabia        => "966",
        Country.UnitedArabEmirates => "971",
        Country.Kuwait             => "965",
        Country.Jordan             => "962",
        Country.Lebanon            => "961",
        Country.Morocco            => "212",
        _                          => throw new ArgumentOutOfRangeException(nameof(country))
    };

    /// <summary>
    /// Range of valid national-number digit counts. National here means
    /// the digits that follow the country code, with any leading trunk
    /// "0" already removed.
    /// </summary>
    public static (int min, int max) NationalLength(Country country) => country switch
    {
        Country.Egypt              => (10, 10), // 1xxxxxxxxx
        Country.SaudiArabia        => (9, 9),   // 5xxxxxxxx
        Country.UnitedArabEmirates => (9, 9),   // 5xxxxxxxx
        Country.Kuwait             => (8, 8),   // 5/6/9xxxxxxx
        Country.Jordan             => (9, 9),   // 7xxxxxxxx
        Country.Lebanon            => (7, 8),   // 3xxxxxx (7) or 7x/8x/9x (8)
        Country.Morocco            => (9, 9),   // 6xx/7xxxxxxx
        _                          => throw new ArgumentOutOfRangeException(nameof(country))
    };

    /// <summary>
    /// First-digit(s) of a valid mobile number for each country.
    /// Used as a coarse sanity check beyond the national-length rule.
    /// </summary>
    public static IReadOnlyList<string> MobilePrefixes(Country country) => country switch
    {
        Country.Egypt              => new[] { "10", "11", "12", "15" },
        Country.SaudiArabia        => new[] { "5" },
        Country.UnitedArabEmirates => new[] { "50", "52", "54", "55", "56", "58" },
        Country.Kuwait             => new[] { "5", "6", "9" },
        Country.Jordan             => new[] { "7" },
        Country.Lebanon            => new[] { "3", "70", "71", "76", "78", "79", "81" },
        Country.Morocco            => new[] { "6", "7" },
        _                          => throw new ArgumentOutOfRangeException(nameof(country))
    };
}
