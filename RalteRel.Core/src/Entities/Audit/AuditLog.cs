using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Audit;

/// <summary>One audited change, written by the DbContext when changes are saved.</summary>
public class AuditLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Timestamp { get; set; }
    public Guid? UserId { get; set; }
    public string? Username { get; set; }
    public AuditActionType Action { get; set; }
    public string EntityName { get; set; } = "";
    public Guid EntityId { get; set; }
    public string? OldValuesJson { get; set; }
    public string? NewValuesJson { get; set; }
}
