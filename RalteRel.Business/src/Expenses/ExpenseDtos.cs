using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;
namespace RalteRel.Business.Expenses;
/// <summary>Search and paging parameters for the expense list.</summary>
public sealed record ExpenseSearchQuery(string? Text = null, Guid? CategoryId = null, DateOnly? FromDate = null, DateOnly? ToDate = null, int Page = 1, int PageSize = 50);
/// <summary>A row of the expense list.</summary>
public sealed record ExpenseListItem(Guid Id, DateTime ExpenseDate, Guid? CategoryId, string CategoryName, Money Amount, PaymentMethod PaymentMethod, string Notes, string? AttachmentPath);
/// <summary>Payload used to record a new expense.</summary>
public sealed record CreateExpenseRequest(DateTime ExpenseDate, Guid? CategoryId, string CategoryName, Money Amount, PaymentMethod PaymentMethod, string Notes, string? AttachmentPath = null);
/// <summary>Payload used to update an existing expense.</summary>
public sealed record UpdateExpenseRequest(Guid Id, DateTime ExpenseDate, Guid? CategoryId, string CategoryName, Money Amount, PaymentMethod PaymentMethod, string Notes, string? AttachmentPath = null);
