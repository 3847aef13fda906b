using System;
using MiriTo.Contracts;

namespace MiriTo.Core.Analytics;

/// <summary>One day of run activity.</summary>
public sealed record DayBar(DateTime Day, int Succeeded, int Failed);

/// <summary>A job's state at a glance.</summary>
public sealed record JobLine(string JobId, string Name, string Engine, string Server,
    int Databases, int Destinations, DateTime? LastRunUtc, RunStatus LastStatus,
    DateTime? NextRunUtc, long LastSizeBytes, bool Enabled);

/// <summary>Something the data team should look at.</summary>
public sealed record Attention(AttentionLevel Level, string Title, string Detail, string? JobId = null);
