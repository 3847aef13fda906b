namespace MiriTo.Core.Compliance;

/// <summary>One line of an attestation report.</summary>
public sealed record ControlFinding(string Requirement, ControlStatus Status, string Evidence, IReadOnlyList<string> Frameworks);
