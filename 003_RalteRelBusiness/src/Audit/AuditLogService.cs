using RalteRel.Core.Common;
using RalteRel.Shared.Enums;

namespace RalteRel.Business.Audit;

/// <summary>
/// Every filter is optional and a null filter is not applied. Paging defaults to the first page of
/// 50 rows.
/// </summary>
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

/// <summary>
/// Unlike AuditLogRow, this carries the before and after value snapshots as JSON, either of which
/// may be null.
/// </summary>
public sealed record AuditLogDetail(
    Guid Id, DateTime Timestamp, Guid? UserId, string? Username,
    AuditActionType Action, string EntityName, Guid EntityId,
    string? OldValuesJson, string? NewValuesJson);

public interface IAuditLogService
{
    Task<PagedResult<AuditLogRow>> SearchAsync(AuditSearchQuery query, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no entry has this id.
    /// </summary>
    Task<AuditLogDetail?> GetByIdAsync(Guid id, CancellationToken ct = default);
}
