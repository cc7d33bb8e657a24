/*
 * Checks one classification claim against the capabilities a plugin declares, and throws
 * InvalidOperationException at the first rule it breaks. The claim's id, contract version and
 * non-empty binding list are checked first, then each binding in order, so a later bad binding
 * goes unreported until the earlier ones pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoLia.Agent.Abstractions;

public static class ClassificationClaimValidator
{
    public static void Validate(IClassificationClaim claim, IReadOnlyCollection<ICapability> pluginCapabilities)
    {
        if (string.IsNullOrWhiteSpace(claim.ClassificationId))
        {
            throw new InvalidOperationException("ClassificationClaim.ClassificationId is required.");
        }

        if (string.IsNullOrWhiteSpace(claim.ContractVersion))
        {
            throw new InvalidOperationException(
                $"ClassificationClaim '{claim.ClassificationId}' is missing ContractVersion.");
        }

        if (claim.VerbBindings is null || claim.VerbBindings.Count == 0)
        {
            throw new InvalidOperationException(
                $"ClassificationClaim '{claim.ClassificationId}' has no VerbBindings.");
        }

        // Ids are matched ignoring case, so a binding to "Scan" passes when the plugin declares
        // "scan", and duplicate declared ids collapse into one entry.
        var declared = new HashSet<string>(pluginCapabilities.Select(c => c.Id), StringComparer.OrdinalIgnoreCase);

        foreach (var binding in claim.VerbBindings)
        {
            if (string.IsNullOrWhiteSpace(binding.Verb))
            {
                throw new InvalidOperationException(
                    $"ClassificationClaim '{claim.ClassificationId}' has a binding with an empty Verb.");
            }

            if (string.IsNullOrWhiteSpace(binding.CapabilityId))
            {
                throw new InvalidOperationException(
                    $"ClassificationClaim '{claim.ClassificationId}' verb '{binding.Verb}' has an empty CapabilityId.");
            }

            // Blank verbs and capability ids are rejected before this lookup, so only a non-blank
            // id missing from the declared set reaches here.
            if (!declared.Contains(binding.CapabilityId))
            {
                throw new InvalidOperationException(
                    $"ClassificationClaim '{claim.ClassificationId}' verb '{binding.Verb}' binds to " +
                    $"capability '{binding.CapabilityId}', which the plugin does not declare.");
            }
        }
    }
}
