namespace RalteRel.Licensing;

/// <summary>Snapshot of license validation result.</summary>
public sealed record LicenseStatus(
    bool IsActive,
    bool IsTrial,
    LicenseTier Tier,
    DateTime? ExpiresAt,
    int DaysRemaining,
    string Fingerprint,
    string? MaskedKey,
    string Reason);
