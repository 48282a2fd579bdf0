/*
 * Declares an asynchronous contract with one status query and two commands that each return a
 * Result.
 */
using System.Threading;
using System.Threading.Tasks;
using RalteRel.Core.Common;

namespace RalteRel.Licensing;

public interface ILicenseService
{
    Task<LicenseStatus> GetStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// Every cancellation token defaults, so callers may omit it.
    /// </summary>
    Task<Result> ActivateAsync(string licenseKey, CancellationToken ct = default);
    Task<Result> StartTrialAsync(CancellationToken ct = default);
}
