using System;
using MiriTo.Contracts;

namespace MiriTo.Core.Util;

/// <summary>The values a backup file name layout is filled from.</summary>
public sealed record LayoutValues(string Job, string Database, string Machine, string Server, string Engine,
    BackupKind Kind, DateTime Local);
