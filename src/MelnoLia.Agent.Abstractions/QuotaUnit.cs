/*
 * Units for quota dimensions: a plain count, four byte sizes and three request rates.
 */
namespace MelnoLia.Agent.Abstractions;

public enum QuotaUnit
{
    Count = 0,
    Bytes = 1,
    Kilobytes = 2,
    Megabytes = 3,
    Gigabytes = 4,
    RequestsPerSecond = 5,
    RequestsPerWeek = 6,
    RequestsPerMonth = 7,
}
