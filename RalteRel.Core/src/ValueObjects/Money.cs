using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteRel.Core.ValueObjects;

/// <summary>
/// An amount of money with its ISO 4217 currency code. <c>Money</c> is the
/// only way the domain talks about price / cost / revenue / sale; all
/// arithmetic is currency-checked at runtime so a USD value can never
/// silently mix with an EGP value.
/// </summary>
/// <remarks>
/// <para>
/// Stored internally as <see cref="decimal"/> to preserve cents/piastres/halalas
/// exactly. <c>Money</c> itself is a pure value type.
/// </para>
/// <para>
/// The JSON converter (<see cref="MoneyJsonConverter"/>) writes Money as
/// <c>{ "amount": 49.50, "currency": "EGP" }</c> so backups interop with
/// non-.NET consumers.
/// </para>
/// </remarks>
[JsonConverter(typeof(MoneyJsonConverter))]
public readonly record struct Money
{
    /// <summary>The amount in the currency's major unit (e.g. EGP rather than piastres).</summary>
    public decimal Amount { get; }

    /// <summary>ISO 4217 alpha code (USD, EGP, SAR, ...). Always uppercase, exactly 3 letters.</summary>
    public string CurrencyCode { get; }

    /// <summary>Construct a Money with an explicit currency. Throws if the code is not exactly 3 letters.</summary>
    public Money(decimal amount, string currencyCode)
    {
        // The null/whitespace check must come first so the Length and indexer checks below never
        // see a null code.
        if (string.IsNullOrWhiteSpace(currencyCode))
            throw new ArgumentException("Currency code is required.", nameof(currencyCode));
        if (currencyCode.Length != 3)
            throw new ArgumentException("Currency code must be exactly 3 letters.", nameof(currencyCode));
        // char.IsLetter accepts any Unicode letter, not only A to Z.
        for (int i = 0; i < currencyCode.Length; i++)
            if (!char.IsLetter(currencyCode[i]))
                throw new ArgumentException("Currency code must contain letters only.", nameof(currencyCode));

        Amount       = amount;
        // Upper-casing here is what lets EnsureSameCurrency and SymbolFor compare ordinally: "egp"
        // and "EGP" become the same currency.
        CurrencyCode = currencyCode.ToUpperInvariant();
    }

    /// <summary>Construct an Egyptian Pound value.</summary>
    public static Money EGP(decimal amount) => new(amount, "EGP");
    /// <summary>Construct a Saudi Riyal value.</summary>
    public static Money SAR(decimal amount) => new(amount, "SAR");
    /// <summary>Construct a UAE Dirham value.</summary>
    public static Money AED(decimal amount) => new(amount, "AED");
    /// <summary>Construct a Kuwaiti Dinar value.</summary>
    public static Money KWD(decimal amount) => new(amount, "KWD");
    /// <summary>Construct a Jordanian Dinar value.</summary>
    public static Money JOD(decimal amount) => new(amount, "JOD");
    /// <summary>Construct a Lebanese Pound value.</summary>
    public static Money LBP(decimal amount) => new(amount, "LBP");
    /// <summary>Construct a Moroccan Dirham value.</summary>
    public static Money MAD(decimal amount) => new(amount, "MAD");
    /// <summary>Construct a US Dollar value.</summary>
    public static Money USD(decimal amount) => new(amount, "USD");
    /// <summary>Construct a zero in the requested currency.</summary>
    public static Money Zero(string currencyCode) => new(decimal.Zero, currencyCode);

    /// <summary>True if the amount is exactly zero, regardless of sign-decimal quirks.</summary>
    public bool IsZero => Amount == decimal.Zero;

    /// <summary>True if the amount is negative. Useful for refund / reversal flows.</summary>
    public bool IsNegative => Amount < decimal.Zero;

    // --------------------------------------------------------- arithmetic

    /// <summary>Add two <see cref="Money"/> values — throws if the currencies differ.</summary>
    public static Money operator +(Money left, Money right)
    {
        EnsureSameCurrency(in left, in right, "+");
        // The result goes back through the constructor. A default(Money) has a null code, so
        // arithmetic on it throws ArgumentException here.
        return new Money(left.Amount + right.Amount, left.CurrencyCode);
    }

    /// <summary>Subtract two <see cref="Money"/> values — throws if the currencies differ.</summary>
    public static Money operator -(Money left, Money right)
    {
        EnsureSameCurrency(in left, in right, "-");
        return new Money(left.Amount - right.Amount, left.CurrencyCode);
    }

    /// <summary>Unary negation.</summary>
    public static Money operator -(Money m) => new(-m.Amount, m.CurrencyCode);

    /// <summary>Scale an amount by a plain factor (e.g. quantity * unit price).</summary>
    public static Money operator *(Money left, decimal factor) => new(left.Amount * factor, left.CurrencyCode);

    /// <inheritdoc cref="operator *(Money, decimal)"/>
    public static Money operator *(decimal factor, Money right) => right * factor;

    /// <summary>Divide an amount by a divisor (e.g. allocate paid amount across invoices).</summary>
    public static Money operator /(Money left, decimal divisor)
    {
        // This explicit check gives an error that names Money. Decimal division by zero would
        // otherwise throw the same exception type without this message.
        if (divisor == decimal.Zero)
            throw new DivideByZeroException("Cannot divide Money by zero.");
        // The quotient keeps decimal's full precision: 100 / 3 gives 33.333…, not 33.33. Callers
        // that split a payment must round and place the remainder themselves.
        return new Money(left.Amount / divisor, left.CurrencyCode);
    }

    // --------------------------------------------------------- comparison

    /// <summary>True if left is strictly greater than right (same currency required).</summary>
    public static bool operator >(Money left, Money right)
    {
        // A comparison across currencies throws rather than returning false, so sorting a
        // mixed-currency list fails.
        EnsureSameCurrency(in left, in right, ">");
        return left.Amount > right.Amount;
    }

    /// <summary>True if left is strictly less than right (same currency required).</summary>
    public static bool operator <(Money left, Money right)
    {
        EnsureSameCurrency(in left, in right, "<");
        return left.Amount < right.Amount;
    }

    /// <summary>True if left is greater than or equal to right (same currency required).</summary>
    public static bool operator >=(Money left, Money right)
    {
        EnsureSameCurrency(in left, in right, ">=");
        return left.Amount >= right.Amount;
    }

    /// <summary>True if left is less than or equal to right (same currency required).</summary>
    public static bool operator <=(Money left, Money right)
    {
        EnsureSameCurrency(in left, in right, "<=");
        return left.Amount <= right.Amount;
    }

    // --------------------------------------------------------- formatting

    /// <summary>
    /// Language-aware string. Arabic cultures get Arabic-Indic digits
    /// with the currency symbol after the amount; other cultures get
    /// Western digits with the symbol before the amount.
    /// </summary>
    public string Format(CultureInfo? culture = null)
    {
        // Null falls back to the thread's CurrentCulture. ToString passes the invariant culture
        // instead.
        culture ??= CultureInfo.CurrentCulture;
        // Only the language is tested, so every Arabic regional culture (ar-EG, ar-SA, ...) gets
        // the same layout.
        bool arabic = culture.TwoLetterISOLanguageName
                              .Equals("ar", StringComparison.OrdinalIgnoreCase);

        // Format with the culture's separators, then swap in
        // Arabic-Indic digits for Arabic UI.
        var numericOnly = Amount.ToString("N2", culture);

        // Digits are swapped after N2 formatting so the culture's group and decimal separators
        // stay in place. Only 0 to 9 change.
        if (arabic)
            numericOnly = ToArabicIndic(numericOnly);

        // Inline currency symbols (instead of ISO codes) read more
        // naturally to Egyptian retail owners — "ج.م 250.00" not
        // "EGP 250.00" — and avoid relying on locale NumberFormatInfo's
        // partial Arabic coverage for new code like KWD.
        var sym = SymbolFor(CurrencyCode);

        // Arabic output puts the symbol after the amount with a space. Other cultures prefix it
        // with no space, so USD 1234.5 in en-US gives "$1,234.50".
        return arabic
            ? $"{numericOnly} {sym}"
            : $"{sym}{numericOnly}";
    }

    /// <inheritdoc/>
    public override string ToString() => Format(CultureInfo.InvariantCulture);

    private static void EnsureSameCurrency(in Money left, in Money right, string op)
    {
        // An ordinal comparison is enough because the constructor has already upper-cased both
        // codes.
        if (!string.Equals(left.CurrencyCode, right.CurrencyCode, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Currency mismatch: cannot apply '{op}' to {left.CurrencyCode} and {right.CurrencyCode}.");
    }

    /// <summary>
    /// Keys are upper-case because CurrencyCode always is. Any code not listed renders as its ISO
    /// code.
    /// </summary>
    private static string SymbolFor(string code) => code switch
    {
        "EGP" => "ج.م",
        "SAR" => "ر.س",
        "AED" => "د.إ",
        "KWD" => "د.ك",
        "JOD" => "د.أ",
        "LBP" => "ل.ل",
        "MAD" => "د.م",
        "USD" => "$",
        _     => code // fall back to the ISO code so unknown currencies still render
    };

    /// <summary>Replace Western numerals (0-9) with their Arabic-Indic counterparts (٠١٢٣٤٥٦٧٨٩).</summary>
    private static string ToArabicIndic(string s)
    {
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c is >= '0' and <= '9')
                chars[i] = (char)('٠' + (c - '0'));
        }
        return new string(chars);
    }
}

/// <summary>
/// JSON serializer for <see cref="Money"/>. Emits
/// <c>{ "amount": 49.50, "currency": "EGP" }</c> instead of relying on
/// the record struct's positional shape.
/// </summary>
public sealed class MoneyJsonConverter : JsonConverter<Money>
{
    /// <inheritdoc/>
    public override Money Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // The reader must be on the object's opening brace, so a bare number or string given for
        // Money fails here.
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected JSON object for Money.");

        decimal? amount = null;
        string? currency = null;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                break;
            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("Expected property name.");

            var propName = reader.GetString();
            // This moves from the property name to its value. Skip below then consumes the nested
            // objects or arrays of unknown properties whole.
            reader.Read();
            // Names match case-sensitively, so "Amount" is skipped as unknown and then reported
            // missing. A repeated property keeps its last value.
            switch (propName)
            {
                // GetDecimal throws if the value is a JSON string such as "49.50" rather than a
                // number.
                case "amount":   amount   = reader.GetDecimal(); break;
                case "currency": currency = reader.GetString();  break;
                default:         reader.Skip(); break;
            }
        }

        if (amount is null)
            throw new JsonException("Money JSON missing 'amount'.");
        if (string.IsNullOrEmpty(currency))
            throw new JsonException("Money JSON missing 'currency'.");
        // A currency that is present but not three letters still throws ArgumentException from the
        // constructor, not JsonException.
        return new Money(amount.Value, currency!);
    }

    /// <inheritdoc/>
    public override void Write(
        Utf8JsonWriter writer,
        Money value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("amount", value.Amount);
        writer.WriteString("currency", value.CurrencyCode);
        writer.WriteEndObject();
    }
}
