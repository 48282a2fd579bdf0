/*
 * Defines four ordered tiers with explicit integer values.
 */
namespace RalteRel.Licensing;

public enum LicenseTier
{
    /// <summary>
    /// Zero makes Trial the default value of any unset tier.
    /// </summary>
    Trial = 0,
    Basic = 1,
    Standard = 2,
    Pro = 3
}
