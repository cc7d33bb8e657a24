/*
 * Handler tied to one capability id that runs a job envelope, reports string progress and returns
 * a JobResult.
 */
namespace MelnoLia.Agent.Abstractions;

public interface IJobHandler
{
    string CapabilityId { get; }

    Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken);
}
