/*
 * Immutable records that carry category data: a recursive tree node for reading, plus request
 * shapes for creating and updating a category.
 */
namespace RalteRel.Business.Products;

/// <summary>
/// Children nests nodes of this same type, so one root node can hold a whole subtree.
/// </summary>
public sealed record CategoryTreeNode(
    Guid Id,
    Guid? ParentId,
    string NameAr,
    string Name,
    string? ColorHex,
    string? Icon,
    int DisplayOrder,
    int ProductCount,
    List<CategoryTreeNode> Children);

public sealed record CreateCategoryRequest(
    string NameAr,
    string Name,
    Guid? ParentId,
    string? ColorHex,
    string? Icon,
    int DisplayOrder);

/// <summary>
/// Carries no ParentId, so it cannot move a category under another parent.
/// </summary>
public sealed record UpdateCategoryRequest(
    Guid Id,
    string NameAr,
    string Name,
    string? ColorHex,
    string? Icon,
    int DisplayOrder);
