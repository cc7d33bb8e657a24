/*
 * Describes a capability by a string identifier and a human-readable description.
 */
namespace MelnoLia.Agent.Abstractions;

public interface ICapability
{
    string Id { get; }
    string Description { get; }
}
