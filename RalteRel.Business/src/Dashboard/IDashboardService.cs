/*
 * Declares dashboard reads, a snapshot and a list of alerts, with three alert severity levels.
 */
namespace RalteRel.Business.Dashboard;

public enum AlertSeverity { Info, Warning, Danger }

public interface IDashboardService
{
    Task<DashboardSnapshot> GetSnapshotAsync(CancellationToken ct = default);
    Task<List<DashboardAlert>> GetAlertsAsync(CancellationToken ct = default);
}
