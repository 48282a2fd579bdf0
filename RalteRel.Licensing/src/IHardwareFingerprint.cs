/*
 * Declares one parameterless method that produces a string.
 */
namespace RalteRel.Licensing;

public interface IHardwareFingerprint
{
    string Generate();
}
