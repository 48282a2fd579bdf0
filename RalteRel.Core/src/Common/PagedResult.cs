namespace RalteRel.Core.Common;

/// <summary>One page of a search, with the count of all matches.</summary>
public sealed record PagedResult<T>(IReadOnlyList<T> Items, int TotalCount, int Page, int PageSize);
