namespace MelnoLia.Agent.Hub;

/// <summary>
/// A single address bound to a network interface, as sent to the panel.
/// </summary>
public sealed record AddressWire(string Address, int? PrefixLength, string Family);
