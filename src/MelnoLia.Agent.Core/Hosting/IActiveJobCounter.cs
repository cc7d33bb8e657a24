namespace MelnoLia.Agent.Core.Hosting;

/// <summary>
/// Number of jobs the agent is running right now, read by drains before a restart or update.
/// </summary>
public interface IActiveJobCounter
{
    int Count { get; }
}
