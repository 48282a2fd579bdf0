/*
 * Declares customer operations: paged search, lookup by id as either a detail view or the entity,
 * lookup by phone, create, update and delete, a statement over a date range, and payment
 * collection.
 */
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Parties;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Business.Parties;

public interface ICustomerService
{
    Task<PagedResult<CustomerListItem>> SearchAsync(CustomerSearchQuery query, CancellationToken ct = default);
    Task<CustomerDetail?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Unlike GetByIdAsync, this returns the Customer entity itself rather than a detail view.
    /// </summary>
    Task<Customer?> GetEntityAsync(Guid id, CancellationToken ct = default);
    Task<Customer?> GetByPhoneAsync(string phone, CancellationToken ct = default);
    Task<Result<Guid>> CreateAsync(CreateCustomerRequest req, CancellationToken ct = default);
    Task<Result> UpdateAsync(UpdateCustomerRequest req, CancellationToken ct = default);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct = default);
    Task<List<StatementLine>> GetStatementAsync(Guid id, DateRange range, CancellationToken ct = default);
    /// <summary>
    /// On success the Result carries a Guid.
    /// </summary>
    Task<Result<Guid>> CollectPaymentAsync(CollectPaymentRequest req, CancellationToken ct = default);
}
