using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Core.Entities.Treasury;

/// <summary>An expense; CategoryId is kept as given, with the category's name beside it.</summary>
public class Expense : BaseEntity
{
    public DateTime ExpenseDate { get; set; }
    public Guid? CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    public Money Amount { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public string? AttachmentPath { get; set; }
    public string? Notes { get; set; }
}
