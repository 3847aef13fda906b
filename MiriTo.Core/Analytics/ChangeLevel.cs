namespace MiriTo.Core.Analytics;

/// <summary>
/// How serious a change found by the shape and file-change checks is. The store keeps it as a
/// <see cref="MiriTo.Contracts.FindingLevel"/> of the same name.
/// </summary>
public enum ChangeLevel
{
    Critical = 0,
    Warning = 1,
}
