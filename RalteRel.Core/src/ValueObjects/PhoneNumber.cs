namespace RalteRel.Core.ValueObjects;

/// <summary>
/// A phone number normalized to a single E.164 form, with the country
/// detected from the calling code. Construction goes through
/// <see cref="Parse"/> or <see cref="TryParse(string?, out PhoneNumber)"/>;
/// the constructor is private because the parser is the only path that
/// can prove the "digits only, country-prefixed" invariant.
/// </summary>
/// <remarks>
/// <para>
/// Stored as three components: the detected <see cref="Country"/>, the
/// canonical E.164 string (<c>+PPPDDDDDDDD</c>), and the remaining
/// <see cref="National"/> digits.
/// </para>
/// <para>
/// <b>Why no LibPhoneNumber-style dependency?</b> The seven supported
/// countries each have a simple, well-known E.164 shape (country code
/// + national number with no leading zero). PhoneNumber.Parse is
/// implemented from first principles to keep the Core assembly free
/// of third-party dependencies.
/// </para>
/// </remarks>
public readonly partial record struct PhoneNumber
{
    /// <summary>The detected country, derived from the calling-code prefix.</summary>
    public Country Country { get; }

    /// <summary>Canonical E.164 representation: <c>+PPPDDDDDDDD</c>.</summary>
    public string  E164    { get; }

    /// <summary>The national portion of the number, as plain digits.</summary>
    public string  National { get; }

    /// <summary>
    /// Only TryBuild calls this, after the digit, length and mobile-prefix checks.
    /// default(PhoneNumber) skips it and has null E164 and National.
    /// </summary>
    private PhoneNumber(Country country, string e164, string national)
    {
        Country  = country;
        E164     = e164;
        National = national;
    }

    /// <summary>
    /// Parse a string into a <see cref="PhoneNumber"/>. Accepted forms:
    /// E.164 (<c>+201001234567</c>, <c>+966501234567</c>), international
    /// with <c>00</c> prefix (<c>00201001234567</c>), and the common
    /// national forms with or without the leading <c>0</c> trunk
    /// prefix (<c>01001234567</c>, <c>1001234567</c>),
    /// where the country is supplied via the optional <paramref name="hint"/>.
    /// </summary>
    public static PhoneNumber Parse(string input, Country? hint = null)
    {
        if (TryParse(input, hint, out var result))
            return result;
        throw new FormatException($"'{input}' is not a valid phone number for {hint?.ToString() ?? "any supported country"}.");
    }

    /// <summary>The known calling codes.</summary>
    private static readonly string[] KnownCodes = ["20", "212", "961", "962", "965", "966", "971"];

    /// <summary>Safe wrapper around <see cref="Parse"/>; no exception path.</summary>
    public static bool TryParse(string? input, out PhoneNumber result)
        => TryParse(input, hint: null, out result);

    /// <summary>
    /// Safe wrapper around <see cref="Parse"/> that accepts an explicit
    /// country hint. The hint is REQUIRED for national-form input
    /// (no leading +, 00, or country-code) — without it we can't know
    /// which country's rules to validate against.
    /// </summary>
    public static bool TryParse(string? input, Country? hint, out PhoneNumber result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        // Strip common formatting noise: spaces, dashes, parentheses,
        // dots — but only AFTER extracting the leading + or 00 markers,
        // so we can distinguish "international" from "national" input.
        var stripped = StripFormatting(input, out var hasPlus, out var hasDoubleZero);
        // Input made only of formatting characters leaves nothing to parse.
        if (stripped.Length == 0) return false;

        // International-form input: '+' prefix, '00' prefix, OR direct
        // country-code match (the seven known codes catch the common
        // bare-international style that real users type).
        bool intlForm = hasPlus || hasDoubleZero || HasKnownCountryCode(stripped);
        // A bare digit string that starts with any known calling code takes the international
        // path first; only when it is no valid number there is it read as national for the hint
        // (Kuwaiti mobiles such as 96xxxxxx or 97xxxxxx start like a calling code).
        if (intlForm)
        {
            // On the international path the country comes from the calling code alone; the hint
            // plays no part.
            if (TryMatchCountryCode(stripped, out var matched, out var national) && TryBuild(matched, national, out result))
                return true;
            if (hasPlus || hasDoubleZero)
                return false;
        }

        // National-form input (no leading +, 00, or country code). Strip
        // a trunk-prefix '0' if present (Egyptian 01xx..., Jordanian
        // 07xx..., UAE 05xx..., etc.) then validate against the
        // supplied hint.
        if (stripped.StartsWith('0'))
            stripped = stripped[1..];
        // The trunk 0 is removed before this check, so "01001234567" with an Egypt hint is
        // validated as "1001234567".
        if (hint is null)
            return false; // national form needs an explicit country
        return TryBuild(hint.Value, stripped, out result);
    }

    /// <summary>Format for human display: digits only, with country-appropriate spacing.</summary>
    public string Display()
    {
        // Use a light-weight grouping that's easy to read on receipts.
        // None of this uses locale-specific separators because the
        // canonical form sent to backups is E.164 anyway.
        return Country switch
        {
            Country.Egypt when National.Length == 10
                => $"0{National.Substring(0, 3)} {National.Substring(3, 4)} {National.Substring(7, 3)}",
            Country.SaudiArabia or Country.UnitedArabEmirates when National.Length == 9
                => $"0{National.Substring(0, 2)} {National.Substring(2, 3)} {National.Substring(5, 4)}",
            Country.Kuwait when National.Length == 8
                => $"{National.Substring(0, 4)} {National.Substring(4, 4)}",
            Country.Jordan when National.Length == 9
                => $"0{National.Substring(0, 2)} {National.Substring(2)}",
            Country.Morocco when National.Length == 9
                => $"0{National.Substring(0, 1)} {National.Substring(1, 2)} {National.Substring(3, 2)} {National.Substring(5, 2)} {National.Substring(7, 2)}",
            Country.Lebanon
                => $"0{National}",
            _ => $"+{CountryDialing.Code(Country)}{National}",
        };
    }

    /// <inheritdoc/>
    public override string ToString() => E164;

    // ---------------------------------------------------------------- helpers

    private static bool HasKnownCountryCode(string digits)
    {
        // Quick predicate for "this looks like it's already international".
        foreach (var code in KnownCodes)
            if (digits.StartsWith(code, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// The three-digit codes are tried before "20", and the first prefix that matches decides the
    /// country.
    /// </summary>
    private static readonly (string Code, Country Country)[] OrderedCodes =
    [
        ("212", Country.Morocco),
        ("971", Country.UnitedArabEmirates),
        ("966", Country.SaudiArabia),
        ("965", Country.Kuwait),
        ("962", Country.Jordan),
        ("961", Country.Lebanon),
        ("20",  Country.Egypt),
    ];

    private static bool TryMatchCountryCode(string digits, out Country country, out string national)
    {
        foreach (var (code, c) in OrderedCodes)
        {
            if (digits.StartsWith(code, StringComparison.Ordinal))
            {
                country = c;
                // Everything after the code becomes the national number. A trunk 0 left after the
                // code fails TryBuild, because no listed mobile prefix starts with 0.
                national = digits[code.Length..];
                return true;
            }
        }
        country = default;
        national = "";
        return false;
    }

    private static bool TryBuild(Country country, string national, out PhoneNumber result)
    {
        result = default;

        if (string.IsNullOrEmpty(national)) return false;
        foreach (var ch in national)
            if (!char.IsAsciiDigit(ch)) return false;

        var (min, max) = CountryDialing.NationalLength(country);
        // Egypt, for example, needs exactly 10 digits ("1001234567"), while Lebanon accepts 7 or
        // 8.
        if (national.Length < min || national.Length > max) return false;

        // Mobile-prefix check — coarse, but rejects obviously-landline
        // numbers which would silently fail later when called from the
        // WhatsApp / SMS gateway.
        bool prefixOk = false;
        foreach (var p in CountryDialing.MobilePrefixes(country))
        {
            // Any one listed prefix is enough; for Egypt, "1001234567" matches "10".
            if (national.StartsWith(p, StringComparison.Ordinal)) { prefixOk = true; break; }
        }
        if (!prefixOk) return false;

        // The result is built from the country's calling code, not from the input text, so
        // "01001234567" with an Egypt hint gives "+201001234567".
        var e164 = "+" + CountryDialing.Code(country) + national;
        result = new PhoneNumber(country, e164, national);
        return true;
    }
}
