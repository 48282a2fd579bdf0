/*
 * Declares supplier operations: paged search, lookup by id as a detail view or the entity, create,
 * update and delete, a statement over a date range, and supplier payment. It has no phone lookup
 * and pays out rather than collecting.
 */
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Parties;

public interface ISupplierService
{
    Task<PagedResult<SupplierListItem>> SearchAsync(SupplierSearchQuery query, CancellationToken ct = default);
    Task<SupplierDetail?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Supplier?> GetEntityAsync(Guid id, CancellationToken ct = default);
    Task<Result<Guid>> CreateAsync(CreateSupplierRequest req, CancellationToken ct = default);
    Task<Result> UpdateAsync(UpdateSupplierRequest req, CancellationToken ct = default);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct = default);
    Task<List<StatementLine>> GetStatementAsync(Guid id, DateRange range, CancellationToken ct = default);
    /// <summary>
    /// On success the Result carries a Guid.
    /// </summary>
    Task<Result<Guid>> PaySupplierAsync(PaySupplierRequest req, CancellationToken ct = default);
}

/// <summary>Entry kinds for statement assembly.</summary>
public enum StatementEntryKind
{
    /// <summary>
    /// Lists the five entry kinds a statement is assembled from, covering invoices and payments on
    /// both the sale and purchase side plus refunds.
    /// </summary>
    SaleInvoice,
    PurchaseInvoice,
    CustomerPayment,
    SupplierPayment,
    Refund
}
