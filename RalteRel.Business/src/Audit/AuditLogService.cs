/*
 * Filters and pages audit log entries read without change tracking, and fetches one entry in full.
 * SearchAsync stacks each supplied filter onto one query, counts the matches, then orders them
 * newest first and takes a single page of summary rows. The date filters turn whole days into a
 * UTC range whose end is exclusive. GetByIdAsync adds the old and new value JSON that the summary
 * rows leave out.
 */
using Microsoft.EntityFrameworkCore;
using RalteRel.Core.Common;
using RalteRel.Data;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Audit;

public sealed record AuditSearchQuery(
    Guid? UserId = null,
    AuditActionType? Action = null,
    string? EntityName = null,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    string? SearchText = null,
    int Page = 1,
    int PageSize = 50);

public sealed record AuditLogRow(
    Guid Id, DateTime Timestamp, Guid? UserId, string? Username,
    AuditActionType Action, string EntityName, Guid EntityId);

public sealed record AuditLogDetail(
    Guid Id, DateTime Timestamp, Guid? UserId, string? Username,
    AuditActionType Action, string EntityName, Guid EntityId,
    string? OldValuesJson, string? NewValuesJson);

public interface IAuditLogService
{
    Task<PagedResult<AuditLogRow>> SearchAsync(AuditSearchQuery query, CancellationToken ct = default);
    Task<AuditLogDetail?> GetByIdAsync(Guid id, CancellationToken ct = default);
}

/// <summary>
/// Reads the audit rows the DbContext writes on save; FromDate and ToDate are whole UTC days,
/// both inclusive. Newest first.
/// </summary>
public sealed class AuditLogService : IAuditLogService
{
    private readonly RalteRelDbContext _db;

    public AuditLogService(RalteRelDbContext db) => _db = db;

    public async Task<PagedResult<AuditLogRow>> SearchAsync(AuditSearchQuery query, CancellationToken ct = default)
    {
        var q = _db.AuditLogs.AsNoTracking();
        if (query.UserId is { } userId) q = q.Where(a => a.UserId == userId);
        if (query.Action is { } action) q = q.Where(a => a.Action == action);
        if (!string.IsNullOrWhiteSpace(query.EntityName)) q = q.Where(a => a.EntityName == query.EntityName);
        if (query.FromDate is { } from)
        {
            var start = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            q = q.Where(a => a.Timestamp >= start);
        }
        if (query.ToDate is { } to)
        {
            // ToDate is kept inclusive by using midnight of the following day as an exclusive
            // bound, so a ToDate of the 10th gives an end of midnight on the 11th and matches
            // every entry stamped on the 10th.
            var end = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            q = q.Where(a => a.Timestamp < end);
        }
        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            var text = query.SearchText.Trim();
            // The trimmed text matches as a substring of the username, the entity name or either
            // JSON snapshot, and the null checks skip columns that are empty.
            q = q.Where(a => (a.Username != null && a.Username.Contains(text)) || a.EntityName.Contains(text)
                || (a.OldValuesJson != null && a.OldValuesJson.Contains(text))
                || (a.NewValuesJson != null && a.NewValuesJson.Contains(text)));
        }

        // Page and PageSize below 1 are clamped to 1, so a page of 0 with a size of -5 returns the
        // first page of one row.
        var page = Math.Max(1, query.Page);
        var pageSize = Math.Max(1, query.PageSize);
        // Counting happens before ordering and paging, so the total covers every match. Page 3 of
        // size 50 skips 100 rows.
        var total = await q.CountAsync(ct);
        var items = await q.OrderByDescending(a => a.Timestamp)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(a => new AuditLogRow(a.Id, a.Timestamp, a.UserId, a.Username, a.Action, a.EntityName, a.EntityId))
            .ToListAsync(ct);
        return new PagedResult<AuditLogRow>(items, total, page, pageSize);
    }

    /// <summary>
    /// Returns null when no entry has the id.
    /// </summary>
    public Task<AuditLogDetail?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _db.AuditLogs.AsNoTracking().Where(a => a.Id == id)
            .Select(a => new AuditLogDetail(a.Id, a.Timestamp, a.UserId, a.Username, a.Action, a.EntityName,
                a.EntityId, a.OldValuesJson, a.NewValuesJson))
            .FirstOrDefaultAsync(ct);
}
