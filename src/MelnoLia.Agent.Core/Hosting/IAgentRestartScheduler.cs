namespace MelnoLia.Agent.Core.Hosting;

/// <summary>
/// Asks the host to restart the agent process once running jobs have drained.
/// </summary>
public interface IAgentRestartScheduler
{
    /// <summary>Schedules a restart; false when one is already pending.</summary>
    bool RequestRestart(string reason);
}
