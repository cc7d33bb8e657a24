/*
 * Positional record implementing IQuotaDimension; AbsoluteMax and Window default to null, and no
 * rule is checked at construction.
 */
namespace MelnoLia.Agent.Abstractions;

public sealed record QuotaDimension(
    string Key,
    string DisplayName,
    string Description,
    QuotaUnit Unit,
    QuotaKind Kind,
    string EnforcementCapability,
    long DefaultLimit,
    long? AbsoluteMax = null,
    TimeSpan? Window = null) : IQuotaDimension;
