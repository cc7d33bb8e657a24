/*
 * A claim naming a classification and contract version, with its verb bindings.
 */
namespace MelnoLia.Agent.Abstractions;

public interface IClassificationClaim
{
    string ClassificationId { get; }
    string ContractVersion { get; }
    IReadOnlyList<VerbBinding> VerbBindings { get; }
}
