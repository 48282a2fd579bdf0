using System;
using System.Collections.Generic;
using RalteRel.Core.Entities.Inventory;

namespace RalteRel.Business.Inventory;

/// <summary>List-row shape backing the Inventory → Stock Count grid.</summary>
/// <param name="WarehouseName">Display label of the counted warehouse.</param>
/// <param name="Status">Coarse lifecycle for the client badge.</param>
/// <param name="LineCount">Number of lines locked at start.</param>
/// <param name="Variances">Lines whose counted total differs from the locked expected qty.</param>
public sealed record StockCountListItem(
    Guid Id,
    string CountNumber,
    DateTime StartedAt,
    DateTime? CompletedAt,
    string WarehouseName,
    int LineCount,
    int Variances,
    StockCountStatus Status);

/// <summary>Detail envelope for one stock count, including its line subset.</summary>
/// <param name="WarehouseId">Id of the counted warehouse.</param>
/// <param name="WarehouseName">Display label of the counted warehouse.</param>
/// <param name="StartedAt">Time the count was started.</param>
/// <param name="CompletedAt">Set when the count is completed; null while in flight.</param>
/// <param name="Status">Coarse lifecycle for the client badge.</param>
/// <param name="Notes">Operator-supplied count notes.</param>
/// <param name="Lines">Per-product comparison rows: expected (locked) vs counted.</param>
public sealed record StockCountDetail(
    Guid Id,
    string CountNumber,
    Guid WarehouseId,
    string WarehouseName,
    DateTime StartedAt,
    DateTime? CompletedAt,
    StockCountStatus Status,
    string? Notes,
    IReadOnlyList<StockCountLineDto> Lines);

/// <summary>Per-product comparison row exposed to the stock-count detail pane.</summary>
/// <param name="LineId">Line record identifier; pass back to update the counted quantity.</param>
/// <param name="ProductId">Counted product id.</param>
/// <param name="ExpectedQuantity">Expected quantity locked at count start.</param>
/// <param name="CountedQuantity">Operator-supplied count for that product; null while pending.</param>
public sealed record StockCountLineDto(
    Guid LineId,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    decimal ExpectedQuantity,
    decimal? CountedQuantity,
    string? Notes);
