/*
 * Immutable record pairing a service name with its version string.
 */
namespace MelnoLia.Agent.Abstractions;

public sealed record ServiceVersionReport(string ServiceName, string Version);
