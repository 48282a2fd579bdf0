/*
 * Names an expense category; every create, update or delete of it is audited.
 */
namespace RalteRel.Core.Entities.Treasury;

public class ExpenseCategory : BaseEntity
{
    public string Name { get; set; } = "";
    public bool IsRecurring { get; set; }
    public string? Icon { get; set; }
    public bool IsSystem { get; set; }
}
