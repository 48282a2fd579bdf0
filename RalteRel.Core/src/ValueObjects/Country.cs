namespace RalteRel.Core.ValueObjects;

/// <summary>The countries whose phone numbers <see cref="PhoneNumber"/> understands.</summary>
public enum Country
{
    Egypt,
    SaudiArabia,
    UnitedArabEmirates,
    Kuwait,
    Jordan,
    Lebanon,
    Morocco
}
