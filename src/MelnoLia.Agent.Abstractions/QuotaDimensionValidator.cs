/*
 * Checks an IQuotaDimension for internal consistency and throws InvalidOperationException on the
 * first rule broken, returning normally when all pass. Shared rules run first: Key, DisplayName
 * and EnforcementCapability must be non-blank, DefaultLimit must be non-negative, and any
 * AbsoluteMax must be at least DefaultLimit. The Kind then decides which window and unit rules
 * apply.
 */
namespace MelnoLia.Agent.Abstractions;

public static class QuotaDimensionValidator
{
    public static void Validate(IQuotaDimension d)
    {
        // Key is checked first because every later message quotes it.
        if (string.IsNullOrWhiteSpace(d.Key))
        {
            throw new InvalidOperationException("QuotaDimension.Key is required.");
        }

        if (string.IsNullOrWhiteSpace(d.DisplayName))
        {
            throw new InvalidOperationException(
                $"QuotaDimension '{d.Key}' is missing DisplayName.");
        }

        if (string.IsNullOrWhiteSpace(d.EnforcementCapability))
        {
            throw new InvalidOperationException(
                $"QuotaDimension '{d.Key}' is missing EnforcementCapability.");
        }

        if (d.DefaultLimit < 0)
        {
            throw new InvalidOperationException(
                $"QuotaDimension '{d.Key}' DefaultLimit must be >= 0 (got {d.DefaultLimit}).");
        }

        // Example: DefaultLimit 100 with AbsoluteMax 50 throws; a null AbsoluteMax skips this
        // check.
        if (d.AbsoluteMax is { } amax && amax < d.DefaultLimit)
        {
            throw new InvalidOperationException(
                $"QuotaDimension '{d.Key}' AbsoluteMax ({amax}) < DefaultLimit ({d.DefaultLimit}).");
        }

        switch (d.Kind)
        {
            case QuotaKind.Count:
                // Count and Size are always-on, so neither may carry a Window; Count must also use
                // Unit.Count.
                if (d.Window is not null)
                {
                    throw new InvalidOperationException(
                        $"QuotaDimension '{d.Key}' is Count but has a Window — Count is always-on.");
                }

                if (d.Unit != QuotaUnit.Count)
                {
                    throw new InvalidOperationException(
                        $"QuotaDimension '{d.Key}' is Count but Unit is {d.Unit} — Count must use Unit.Count.");
                }

                break;
            case QuotaKind.Size:
                if (d.Window is not null)
                {
                    throw new InvalidOperationException(
                        $"QuotaDimension '{d.Key}' is Size but has a Window — Size is always-on.");
                }

                // Size rejects Count and the three request-rate units, which leaves Bytes,
                // Kilobytes, Megabytes or Gigabytes among the defined values.
                if (d.Unit is QuotaUnit.Count
                    or QuotaUnit.RequestsPerSecond
                    or QuotaUnit.RequestsPerWeek
                    or QuotaUnit.RequestsPerMonth)
                {
                    throw new InvalidOperationException(
                        $"QuotaDimension '{d.Key}' is Size but Unit is {d.Unit} — Size requires a byte-shaped unit.");
                }

                break;
            case QuotaKind.Consumable:
                // Consumable puts no constraint on Unit but needs a Window strictly above zero, so
                // TimeSpan.Zero or a negative span throws.
                if (d.Window is null)
                {
                    throw new InvalidOperationException(
                        $"QuotaDimension '{d.Key}' is Consumable but has no Window — Consumable requires a rolling window.");
                }

                if (d.Window is { } consumableWindow && consumableWindow <= TimeSpan.Zero)
                {
                    throw new InvalidOperationException(
                        $"QuotaDimension '{d.Key}' Consumable Window must be positive (got {d.Window}).");
                }

                break;
            // Kind values outside the enum, such as (QuotaKind)5, land here, and the int cast
            // shows the raw number.
            default:
                throw new InvalidOperationException(
                    $"QuotaDimension '{d.Key}' has unknown Kind value {(int)d.Kind}.");
        }
    }
}
