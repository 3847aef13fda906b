namespace MiriTo.Core.Analytics;

/// <summary>
/// One discovered table/collection with its (approximate) row & item count.
/// </summary>
public sealed record TableShape(string Name, long Rows, bool Approximate = false);
