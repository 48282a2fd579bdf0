/*
 * Declares the purchase flow: a purchase is created and edited as a draft, searched or read, and
 * then confirmed by id.
 */
using RalteRel.Core.Common;

namespace RalteRel.Business.Purchasing;

public interface IPurchaseService
{
    Task<PagedResult<PurchaseListItem>> SearchAsync(PurchaseSearchQuery query, CancellationToken ct = default);
    Task<PurchaseDetail?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Result<Guid>> CreateDraftAsync(CreatePurchaseRequest req, CancellationToken ct = default);
    Task<Result> UpdateDraftAsync(UpdatePurchaseRequest req, CancellationToken ct = default);
    /// <summary>
    /// Only the id is passed, so the draft's contents must already be saved through
    /// CreateDraftAsync or UpdateDraftAsync.
    /// </summary>
    Task<Result> ConfirmAsync(Guid id, CancellationToken ct = default);
}
