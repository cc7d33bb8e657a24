/*
 * Quota categories: Count and Size are always-on, Consumable uses a rolling window.
 */
namespace MelnoLia.Agent.Abstractions;

public enum QuotaKind
{
    Count = 0,
    Consumable = 1,
    Size = 2,
}
