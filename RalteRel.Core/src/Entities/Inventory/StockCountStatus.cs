/*
 * States of a stock count; Draft is 0, the default for new counts.
 */
namespace RalteRel.Core.Entities.Inventory;

public enum StockCountStatus
{
    Draft,
    Completed,
    Cancelled
}
