namespace MelnoLia.Agent.Hub.Dispatch;

/// <summary>
/// The multi-step job payload the hub sends with <c>ExecuteJob</c>, read with web JSON defaults
/// (camelCase, case-insensitive). A payload without steps is an empty job.
/// </summary>
public sealed record DispatchPayload
{
    /// <summary>Free-form job kind, logged only.</summary>
    public string? JobType { get; init; }

    /// <summary>The steps, walked in <see cref="DispatchStep.Order"/>.</summary>
    public IReadOnlyList<DispatchStep> Steps { get; init; } = [];
}

/// <summary>
/// One step of a <see cref="DispatchPayload"/>: the capability whose handler runs it, and the
/// arguments (a JSON string) and headers handed to that handler as the job envelope.
/// </summary>
public sealed record DispatchStep
{
    public Guid StepId { get; init; }

    public int Order { get; init; }

    public string Title { get; init; } = string.Empty;

    public string CapabilityId { get; init; } = string.Empty;

    /// <summary>Handler arguments as a JSON text; null becomes <c>{}</c>.</summary>
    public string? Args { get; init; }

    public Dictionary<string, string>? Headers { get; init; }

    /// <summary>A failing verify step is reported as VerifyFailed rather than Failed.</summary>
    public bool IsVerifyStep { get; init; }
}
