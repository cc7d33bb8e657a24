/*
 * Asynchronously reports a service's name and version as a ServiceVersionReport.
 */
namespace MelnoLia.Agent.Abstractions;

public interface IServiceVersionProvider
{
    Task<ServiceVersionReport> GetServiceVersionAsync(CancellationToken ct);
}
