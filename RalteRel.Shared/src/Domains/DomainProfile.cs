using RalteRel.Shared.Enums;

namespace RalteRel.Shared.Domains;

/// <summary>
/// Per-domain onboarding profile: emoji, Arabic label, default categories
/// and suggested fields for a shop kind.
/// </summary>
public sealed record DomainProfile(
    ShopType Type,
    string Emoji,
    string LabelAr,
    IReadOnlyList<string> DefaultCategoriesAr,
    IReadOnlyList<DomainField> SuggestedFields);

/// <summary>
/// When only Key and LabelAr are given, the field is a plain Text field and Important defaults to
/// false.
/// </summary>
public sealed record DomainField(
    string Key,
    string LabelAr,
    DomainFieldKind Kind = DomainFieldKind.Text,
    bool Important = false);
