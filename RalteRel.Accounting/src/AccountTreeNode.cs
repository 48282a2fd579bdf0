/*
 * Models one chart-of-accounts node in a tree: identity and classification are fixed at creation,
 * while the balance stays settable and child nodes nest in a list.
 */
using RalteRel.Core.ValueObjects;
using RalteRel.Shared.Enums;

namespace RalteRel.Accounting;

/// <summary>One node of the chart-of-accounts tree (with children + runtime balance).</summary>
public sealed class AccountTreeNode
{
    public Guid Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string NameAr { get; init; } = string.Empty;
    public AccountType AccountType { get; init; }
    public bool IsHeader { get; init; }
    public bool IsControlAccount { get; init; }
    public bool IsSystem { get; init; }
    public int Level { get; init; }
    public Guid? ParentId { get; init; }
    /// <summary>
    /// The only settable member, so a balance can be filled in after the tree is built.
    /// </summary>
    public Money CurrentBalance { get; set; }
    public List<AccountTreeNode> Children { get; init; } = new();
}
