/*
 * Declares account queries: the chart as a tree or flat list, lookup by code or id with nullable
 * results, a Money balance as of a date, and ledger lines over a date range.
 */
using RalteRel.Core.Common;
using RalteRel.Core.Entities.Accounting;
using RalteRel.Core.ValueObjects;

namespace RalteRel.Accounting;

public interface IAccountService
{
    Task<List<AccountTreeNode>> GetTreeAsync(CancellationToken ct = default);
    Task<List<AccountTreeNode>> GetFlatListAsync(CancellationToken ct = default);
    Task<Account?> GetByCodeAsync(string code, CancellationToken ct = default);
    Task<Account?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Money> GetBalanceAsync(Guid accountId, DateOnly asOf, CancellationToken ct = default);
    Task<List<AccountLedgerLine>> GetLedgerAsync(Guid accountId, DateRange range, CancellationToken ct = default);
}
