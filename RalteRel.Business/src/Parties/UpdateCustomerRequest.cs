/*
 * Immutable record that carries a customer's Id with the field values for an update.
 */
namespace RalteRel.Business.Parties;
public sealed record UpdateCustomerRequest(
    Guid Id, string Code, string NameAr,
    string? Phone, string? Address, string? Notes);
