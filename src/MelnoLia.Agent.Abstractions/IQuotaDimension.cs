/*
 * Describes one quota dimension: identity, unit, kind, enforcing capability, default limit,
 * optional cap and optional window, checked by QuotaDimensionValidator.
 */
namespace MelnoLia.Agent.Abstractions;

public interface IQuotaDimension
{
    string Key { get; }

    string DisplayName { get; }

    string Description { get; }

    QuotaUnit Unit { get; }

    QuotaKind Kind { get; }

    string EnforcementCapability { get; }

    long DefaultLimit { get; }

    long? AbsoluteMax { get; }

    TimeSpan? Window { get; }
}
