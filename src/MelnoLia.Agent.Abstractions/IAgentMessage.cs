/*
 * Message contract for the event bus: a source string and a tag.
 */
namespace MelnoLia.Agent.Abstractions;

public interface IAgentMessage
{
    string Source { get; }
    string Tag { get; }
}
