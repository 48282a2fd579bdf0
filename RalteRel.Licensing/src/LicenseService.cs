/*
 * Decides whether this installation is licensed and keeps one JSON record of the license in the
 * LicenseKey field of the settings row. StartTrialAsync writes a trial record signed locally with
 * HMAC, while ActivateAsync posts the entered key and the hardware fingerprint to the license
 * server and stores the returned JWT together with any PEM public key. GetStatusAsync reads that
 * record back, routes it by its Kind to VerifyTrial or VerifyServer, and turns the result into a
 * LicenseStatus. Both verifiers check the current machine fingerprint and count the days left
 * against the injected clock.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using RalteRel.Core.Abstractions;
using RalteRel.Core.Common;
using RalteRel.Core.Entities;
using RalteRel.Data;
using System.IdentityModel.Tokens.Jwt;

namespace RalteRel.Licensing;

/// <summary>
/// License management service supporting two kinds of stored license:
///
/// 1. Trial  — local HMAC-sealed, 30 days from first activation, hardware-bound.
///             Sealed with a static HMAC key compiled in (no network required).
///             NOT TAMPER-RESISTANT — anyone with the binary can issue trials.
///
/// 2. Server — RSA-signed JWT issued by the license server.
///             Token carries fingerprint + tier + expiry; the server may send
///             its public key alongside the token so verification works
///             offline. This is the production path.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>Embedded HMAC key for trial seals. Compiled into the binary.</summary>
    private static readonly byte[] HmacKey = Encoding.UTF8.GetBytes("TRIAL_SEAL_HMAC_KEY_PLACEHOLDER");
    /// <summary>
    /// Length of a trial in days; StartTrialAsync adds it to the issue time to get ExpiresAt.
    /// </summary>
    private const int TrialDays = 30;

    /// <summary>
    /// The same options are used to write and read the stored record, so null fields such as Token
    /// and Signature on a trial are left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly RalteRelDbContext _db;
    private readonly IClock _clock;
    private readonly IHardwareFingerprint _fingerprint;
    private readonly ILogger<LicenseService> _logger;
    private readonly HttpClient _http;
    private readonly string _serverUrl;
    /// <summary>
    /// Loaded on the first server verification only, so trial-only installs never touch the
    /// embedded resource.
    /// </summary>
    private readonly Lazy<RsaSecurityKey> _embeddedPublicKey;

    public LicenseService(
        RalteRelDbContext db,
        IClock clock,
        IHardwareFingerprint fingerprint,
        IConfiguration configuration,
        ILogger<LicenseService> logger)
    {
        _db = db;
        _clock = clock;
        _fingerprint = fingerprint;
        _logger = logger;
        // Falls back to a built-in address when License:ServerUrl is absent; the base address lets
        // ActivateAsync post to a relative path.
        _serverUrl = configuration["License:ServerUrl"] ?? "https://license.example";
        // Exceeding the 20-second timeout surfaces as a TaskCanceledException, which ActivateAsync
        // maps to its own timeout message.
        _http = new HttpClient
        {
            BaseAddress = new Uri(_serverUrl),
            Timeout = TimeSpan.FromSeconds(20),
        };
        // With the default Lazy mode, an exception from the factory is cached, so later calls to
        // Value rethrow it instead of retrying the load.
        _embeddedPublicKey = new Lazy<RsaSecurityKey>(() =>
        {
            var key = new RsaSecurityKey(LoadEmbeddedPublicKey());
            key.CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false };
            return key;
        });
    }

    /// <summary>
    /// Read-only query that never changes the stored record; every branch returns a status carrying
    /// the current fingerprint, so the UI can display it even when no license exists.
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var fp = _fingerprint.Generate();

        var settings = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(ct);
        if (settings is null)
        {
            return new LicenseStatus(false, false, LicenseTier.Trial, null, 0, fp, "—", "الإعدادات غير موجودة.");
        }

        // Unparsable or empty JSON comes back as null and is reported the same way as having no
        // license at all.
        var stored = TryParseStored(settings.LicenseKey);
        if (stored is null)
        {
            return new LicenseStatus(false, false, LicenseTier.Trial, null, 0, fp, "—",
                "لا يوجد ترخيص فعّال. ابدأ بفترة تجريبية أو أدخل مفتاح ترخيص.");
        }

        // Kind is the discriminator written by StartTrialAsync ("trial") or ActivateAsync
        // ("server").
        return stored.Kind switch
        {
            "trial" => VerifyTrial(stored, fp),
            "server" => VerifyServer(stored, fp),
            _ => new LicenseStatus(false, false, LicenseTier.Trial, null, 0, fp, "—",
                "نوع ترخيص غير معروف. يرجى إعادة التفعيل."),
        };
    }

    private LicenseStatus VerifyTrial(StoredToken stored, string fp)
    {
        // Checked before the seal, so a record copied from another machine fails with the
        // fingerprint message even when its seal is intact.
        if (!string.Equals(stored.Fingerprint, fp, StringComparison.Ordinal))
        {
            return Fail(stored, fp, "بصمة الجهاز لا تطابق الترخيص.");
        }

        // The seal is recomputed from the stored fields; Convert.ToHexString yields uppercase, and
        // the comparison ignores case.
        var expected = SignHmac(stored);
        if (!string.Equals(expected, stored.Signature, StringComparison.OrdinalIgnoreCase))
        {
            return Fail(stored, fp, "الترخيص معدّل. يرجى إعادة التفعيل.");
        }

        var now = _clock.UtcNow;
        var expired = stored.ExpiresAt is { } exp && exp < now;
        // Days left are rounded up: with 29.2 days remaining the result is 30, any past expiry
        // clamps to 0, and a missing expiry gives int.MaxValue.
        var daysLeft = stored.ExpiresAt is { } e ? Math.Max(0, (int)Math.Ceiling((e - now).TotalDays)) : int.MaxValue;

        return new LicenseStatus(!expired, true, stored.Tier, stored.ExpiresAt, daysLeft, fp,
            MaskKey(stored.Key), expired ? "انتهت الفترة التجريبية." : null);
    }

    private LicenseStatus VerifyServer(StoredToken stored, string fp)
    {
        // Returns null only when neither the embedded key nor a pinned PEM key can be loaded.
        var publicKey = ResolveSigningKey(stored);
        if (publicKey is null)
        {
            return new LicenseStatus(false, false, LicenseTier.Basic, null, 0, fp, "—",
                "مفتاح التحقق مفقود. يرجى إعادة التفعيل.");
        }

        var handler = new JwtSecurityTokenHandler();
        try
        {
            // Only the signature is enforced here; expiry, fingerprint and tier are read from the
            // claims and checked below.
            handler.ValidateToken(stored.Token, new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                ValidateLifetime = false, // we check ourselves so the UI can show "expired" gracefully
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = publicKey,
                ClockSkew = TimeSpan.FromMinutes(5),
            }, out var validated);
            var jwt = (JwtSecurityToken)validated;

            var subject = jwt.Subject;
            var fpClaim = jwt.Claims.FirstOrDefault(c => c.Type == "fp")?.Value ?? "";
            var tierClaim = jwt.Claims.FirstOrDefault(c => c.Type == "tier")?.Value ?? "Basic";
            // The JWT exp claim is in Unix seconds; it is the expiry reported here, not the
            // ExpiresAt stored from the activation response.
            DateTime? expiry = jwt.Payload.Expiration is { } expSeconds
                ? DateTimeOffset.FromUnixTimeSeconds(expSeconds).UtcDateTime
                : null;

            // A token without an fp claim is compared as an empty string.
            if (!string.Equals(fpClaim, fp, StringComparison.Ordinal))
            {
                return Fail(stored, fp, "بصمة الجهاز لا تطابق الترخيص. تواصل مع الدعم.");
            }

            // The tier claim is parsed case-insensitively, and an unknown or missing value becomes
            // Basic.
            var tier = Enum.TryParse<LicenseTier>(tierClaim, true, out var parsedTier) ? parsedTier : LicenseTier.Basic;
            var now = _clock.UtcNow;
            var expired = expiry is { } e && e < now;
            var daysLeft = expiry is { } ee ? Math.Max(0, (int)Math.Ceiling((ee - now).TotalDays)) : int.MaxValue;

            // The trial flag comes from the tier in the token, and the displayed key is the masked
            // JWT subject rather than the entered key.
            return new LicenseStatus(!expired, tier == LicenseTier.Trial, tier, expiry, daysLeft, fp,
                MaskKey(subject), expired ? "انتهت صلاحية الترخيص. تواصل مع الدعم لتجديده." : null);
        }
        catch (SecurityTokenException ex)
        {
            _logger.LogWarning(ex, "License JWT failed validation.");
            return new LicenseStatus(false, false, LicenseTier.Basic, null, 0, fp, "—",
                "التوقيع الرقمي للترخيص غير صحيح.");
        }
    }

    /// <summary>
    /// Shared failure result: not valid, zero days left, with the trial flag set only for records
    /// of Kind "trial".
    /// </summary>
    private static LicenseStatus Fail(StoredToken stored, string fp, string reason)
        => new(false, stored.Kind == "trial", stored.Tier, stored.ExpiresAt, 0, fp, MaskKey(stored.Key), reason);

    public async Task<Result> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        // The format check runs before any database or network work.
        if (!IsValidKeyFormat(licenseKey))
        {
            return Result.Fail("صيغة المفتاح غير صحيحة. المتوقع: XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.");
        }

        // Loaded with tracking so that assigning LicenseKey below is saved by SaveChangesAsync.
        var settings = await _db.Settings.FirstOrDefaultAsync(ct);
        if (settings is null)
        {
            return Result.Fail("الإعدادات غير موجودة.");
        }

        // Normalised the same way IsValidKeyFormat checks it, so lowercase or padded input is sent
        // in canonical form.
        var key = licenseKey.Trim().ToUpperInvariant();
        var fp = _fingerprint.Generate();

        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync("/api/v1/activate", new { key, fingerprint = fp }, ct);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "License server unreachable.");
            return Result.Fail("تعذّر الاتصال بخادم التراخيص. تأكد من اتصال الإنترنت ثم حاول مرة أخرى.");
        }
        catch (TaskCanceledException)
        {
            // Raised both by the HttpClient timeout and by cancellation of ct.
            return Result.Fail("انتهت مهلة الاتصال بخادم التراخيص. حاول مرة أخرى.");
        }

        if (!response.IsSuccessStatusCode)
        {
            // A non-success status is turned into a message from the server body or the status
            // code.
            return Result.Fail(await ExtractServerErrorAsync(response));
        }

        ServerActivateResponse? body;
        try
        {
            // ReadFromJsonAsync uses web defaults, so camelCase property names in the response
            // bind to the record.
            body = await response.Content.ReadFromJsonAsync<ServerActivateResponse>(cancellationToken: ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse activate response.");
            return Result.Fail("استجابة الخادم غير مفهومة. تواصل مع الدعم.");
        }

        if (body is null || string.IsNullOrWhiteSpace(body.Token))
        {
            return Result.Fail("لم يصلنا توكن صالح من الخادم. تواصل مع الدعم.");
        }

        // The tier is parsed like the JWT claim, with Basic as the default.
        var tier = Enum.TryParse<LicenseTier>(body.Tier ?? "Basic", true, out var t) ? t : LicenseTier.Basic;

        // When the server omits a public key, the key pinned by an earlier activation is carried
        // over so it is not lost on reactivation.
        var serverPublicKey = !string.IsNullOrWhiteSpace(body.PublicKey)
            ? body.PublicKey
            : TryParseStored(settings.LicenseKey)?.ServerPublicKeyPem;

        var stored = new StoredToken(
            Kind: "server",
            Key: key,
            Fingerprint: fp,
            Tier: tier,
            IssuedAt: _clock.UtcNow,
            ExpiresAt: body.ExpiresAt,
            Token: body.Token,
            Signature: null,
            ServerPublicKeyPem: serverPublicKey);

        // Replaces whatever record was stored before, including a trial.
        settings.LicenseKey = JsonSerializer.Serialize(stored, JsonOpts);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("License activated via server. Tier={Tier}, Customer={Customer}.",
            tier, body.Customer);
        return Result.Ok();
    }

    /// <summary>
    /// Prefers a Message from the server's JSON error body; an unreadable or empty body falls back
    /// to a message based on the status code, so a 500 yields the generic text containing 500.
    /// </summary>
    private static async Task<string> ExtractServerErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var err = await response.Content.ReadFromJsonAsync<ServerError>();
            if (!string.IsNullOrWhiteSpace(err?.Message))
            {
                return err.Message;
            }
        }
        catch { /* fall through to default message */ }

        return response.StatusCode switch
        {
            HttpStatusCode.NotFound => "مفتاح الترخيص غير صحيح.",
            HttpStatusCode.Forbidden => "الترخيص ملغى أو منتهي. تواصل مع الدعم.",
            HttpStatusCode.Conflict => "هذا الترخيص مفعّل على جهاز آخر. تواصل مع الدعم لنقله.",
            _ => $"خطأ من الخادم ({(int)response.StatusCode}). حاول مرة أخرى لاحقاً.",
        };
    }

    /// <summary>
    /// Refuses only when the stored record is already a trial; no record, an unparsable one or a
    /// server record is replaced by a new trial.
    /// </summary>
    public async Task<Result> StartTrialAsync(CancellationToken ct = default)
    {
        var settings = await _db.Settings.FirstOrDefaultAsync(ct);
        if (settings is null)
        {
            return Result.Fail("الإعدادات غير موجودة.");
        }

        var existing = TryParseStored(settings.LicenseKey);
        if (existing is not null && existing.Kind == "trial")
        {
            return Result.Fail("سبق تفعيل الفترة التجريبية على هذا الجهاز.");
        }

        // Random.Shared.Next excludes its upper bound, so the number ranges from 10000 to 99998
        // and always has five digits.
        var stored = new StoredToken(
            Kind: "trial",
            Key: $"TRIAL-{Random.Shared.Next(10000, 99999):D5}",
            Fingerprint: _fingerprint.Generate(),
            Tier: LicenseTier.Trial,
            IssuedAt: _clock.UtcNow,
            ExpiresAt: _clock.UtcNow.AddDays(TrialDays),
            Token: null,
            Signature: null,
            ServerPublicKeyPem: null);

        // The seal is computed while Signature is still null; SignHmac ignores Signature, so
        // verification later yields the same value from the saved record.
        var withSig = stored with { Signature = SignHmac(stored) };
        settings.LicenseKey = JsonSerializer.Serialize(withSig, JsonOpts);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Started 30-day trial.");
        return Result.Ok();
    }

    // -- Helpers ------------------------------------------------------------

    private static bool IsValidKeyFormat(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        // Accepts exactly five dash-separated groups of five letters or digits, for example
        // abcde-12345-FGHIJ-67890-KLMNO after uppercasing.
        var parts = key.Trim().ToUpperInvariant().Split('-');
        return parts.Length == 5 && parts.All(p => p.Length == 5 && p.All(char.IsLetterOrDigit));
    }

    private static string MaskKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return "—";
        }

        // Keys of up to 8 characters are fully dotted; longer ones keep the first and last five
        // characters, so TRIAL-12345 shows TRIAL, the dotted middle, then 12345.
        return key.Length <= 8 ? new string('•', key.Length) : key[..5] + "-•••••-•••••-•••••-" + key[^5..];
    }

    /// <summary>
    /// Any deserialization failure is swallowed and returns null, which callers treat as no stored
    /// license.
    /// </summary>
    private static StoredToken? TryParseStored(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<StoredToken>(raw, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    private static string SignHmac(StoredToken stored)
    {
        // Fixed field order with round-trip date formatting; a null ExpiresAt becomes an empty
        // segment. Changing this string changes every seal, so existing trials would then fail
        // verification.
        var canonical = $"{stored.Kind}|{stored.Key}|{stored.Fingerprint}|{stored.Tier}|{stored.IssuedAt:O}|{stored.ExpiresAt:O}";
        var bytes = HMACSHA256.HashData(HmacKey, Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Returns the public RSA key used to verify the JWT signature for the
    /// given stored token. The embedded RSA public key compiled into the
    /// binary is always preferred; the pinned public key stored with the
    /// token is only used when the build carries no embedded key.
    /// </summary>
    private RsaSecurityKey? ResolveSigningKey(StoredToken stored)
    {
        try
        {
            // A failed embedded load is logged here and falls through to the pinned key.
            return _embeddedPublicKey.Value;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Embedded public key unavailable; trying pinned key.");
        }

        // The pinned key is the PEM saved by ActivateAsync from the server response.
        if (!string.IsNullOrWhiteSpace(stored.ServerPublicKeyPem))
        {
            try
            {
                var rsa = RSA.Create();
                rsa.ImportFromPem(stored.ServerPublicKeyPem);
                var key = new RsaSecurityKey(rsa);
                key.CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false };
                return key;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "No usable RSA public key for license verification.");
                return null;
            }
        }

        _logger.LogError("No usable RSA public key for license verification.");
        return null;
    }

    /// <summary>
    /// Loads the license server's public RSA key from the assembly's embedded
    /// resources, so the installer doesn't need to ship a separate file. A
    /// resource ending in `license-public-key.pem` is searched; if missing,
    /// an exception is thrown and no embedded key is available for
    /// verification — better than silently accepting any token.
    /// </summary>
    private static RSA LoadEmbeddedPublicKey()
    {
        var asm = typeof(LicenseService).Assembly;
        // Matching on the suffix lets the namespace-prefixed manifest name be found; the first
        // match is used.
        var resourceName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("license-public-key.pem", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                "Embedded license-public-key.pem missing. Rebuild RalteRel.Licensing with the production key.");
        using var stream = asm.GetManifestResourceStream(resourceName);
        using var reader = new StreamReader(stream!);
        var pem = reader.ReadToEnd();
        var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        return rsa;
    }

    // -- Supporting records --------------------------------------------------

    private sealed record StoredToken(
        string Kind,
        string Key,
        string? Fingerprint,
        LicenseTier Tier,
        DateTime IssuedAt,
        DateTime? ExpiresAt,
        string? Token,
        string? Signature,
        string? ServerPublicKeyPem);

    /// <summary>
    /// Shape of the JSON body returned by the activation endpoint; Token is required by
    /// ActivateAsync.
    /// </summary>
    private sealed record ServerActivateResponse(
        string Token,
        string? Tier,
        DateTime? ExpiresAt,
        string? Customer,
        string? PublicKey);

    /// <summary>
    /// Error body returned by the server; ExtractServerErrorAsync reads only Message.
    /// </summary>
    private sealed record ServerError(string? Error, string? Message);
}
