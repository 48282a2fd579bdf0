using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Accounting;

/// <summary>One month of a fiscal year, open or closed for posting.</summary>
public class FiscalPeriod : BaseEntity
{
    public int Year { get; set; }
    public int Month { get; set; }
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public FiscalPeriodStatus Status { get; set; }
    public DateTime? ClosedAt { get; set; }
    public Guid? ClosedBy { get; set; }
}
