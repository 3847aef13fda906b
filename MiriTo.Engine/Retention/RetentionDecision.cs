using MiriTo.Contracts;

namespace MiriTo.Engine.Retention;

/// <summary>What retention decided for one stored backup, and the rule or interlock that decided it.</summary>
public sealed record RetentionDecision(ArtifactDto Artifact, bool Keep, string Reason);
