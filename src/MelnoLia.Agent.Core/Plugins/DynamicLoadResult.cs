namespace MelnoLia.Agent.Core.Plugins;

/// <summary>
/// Outcome of one <see cref="DynamicPluginManager.LoadFromDirectoryAsync"/> batch: the plugin
/// names registered, their versions, or the reason nothing loaded.
/// </summary>
public sealed record DynamicLoadResult(
    bool Success,
    IReadOnlyList<string> LoadedPluginNames,
    IReadOnlyDictionary<string, string>? Versions,
    string? Error);
