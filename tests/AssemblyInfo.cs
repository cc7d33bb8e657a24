// The tests point the agent's MELNOLIA_AGENT_* paths at temp folders through process-wide
// environment variables, so test classes must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
