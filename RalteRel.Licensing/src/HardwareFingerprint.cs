/*
 * Derives a machine fingerprint by hashing the machine name, user name, OS version and MAC
 * addresses with SHA-256 into 64 lowercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;
using DeviceId;

namespace RalteRel.Licensing;

public sealed class HardwareFingerprint : IHardwareFingerprint
{
    public string Generate()
    {
        var raw = new DeviceIdBuilder()
            .AddMachineName()
            .AddUserName()
            .AddOsVersion()
            .AddMacAddress(excludeWireless: false, excludeDockerBridge: false)
            .ToString();

        // A null builder string falls back to a fixed seed, so hashing always gets input.
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw ?? "ralterel-no-id"));
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
