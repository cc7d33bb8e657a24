using System.Text.Json;

namespace MelnoLia.Agent.Core.Hosting;

/// <summary>
/// The agent-owned status file.
///
/// Contract: {"version":...,"panel_connected":bool,"updated_at":ISO-8601}.
/// </summary>
public static class AgentStatusFile
{
    public static void Write(string path, string version, bool panelConnected, DateTimeOffset now)
    {
        // Status is advisory: never let an unwritable file break the agent.
        try
        {
            // Property names become the JSON keys of the contract; renaming them changes the file
            // format.
            var json = JsonSerializer.Serialize(new
            {
                version,
                panel_connected = panelConnected,
                updated_at = now.ToString("O"),
            });
            // Atomic replace: readers may access this concurrently.
            var tmp = path + ".tmp";
            // The temp file sits beside the target, so the move is a rename on the same volume and
            // readers see either the old file or the new one.
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        catch { /* advisory */ }
    }
}
