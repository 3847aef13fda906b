/*
 * Wraps one database a source offers for a selection list: it derives size text, a capability
 * note, a brush and a warning from the info, and keeps a selected flag whose setter goes through
 * Set.
 */
using System.Windows.Media;

using MiriTo.App.ViewModels;
using MiriTo.Contracts;

namespace MiriTo.App.Dialogs;

/// <summary>
/// One database offered by a source, with its selection state.
/// </summary>
public sealed class DatabaseChoice : Observable
{
    private bool _selected;

    public DatabaseChoice(DatabaseInfoDto info, bool selected)
    {
        _selected = selected;
        Info = info;
    }

    public DatabaseInfoDto Info { get; }

    public string Name => Info.Name;

    /// <summary>
    /// A non-empty SizeLabel wins; otherwise the byte count is formatted.
    /// </summary>
    public string Size => string.IsNullOrEmpty(Info.SizeLabel) ? Format.Size(Info.SizeBytes) : Info.SizeLabel;

    /// <summary>
    /// The arms are tried in order, so a database that cannot be backed up gets only that note. For
    /// example, SupportsLog false with SupportsDifferential true gives "no log backups".
    /// </summary>
    public string Note => Info switch
    {
        { CanBackUp: false } => "· cannot be backed up by the service account",
        { SupportsLog: false, SupportsDifferential: false } => "· full backups only",
        { SupportsLog: false } => "· no log backups",
        _ => Info.RecoveryModel.Length > 0 ? $"· {Info.RecoveryModel.ToLowerInvariant()}" : ""
    };

    public System.Windows.Media.Brush NoteBrush => Info.CanBackUp ? Format.Muted : Format.Bad;

    /// <summary>
    /// Null whenever the database can be backed up.
    /// </summary>
    public string? Warning => Info.CanBackUp ? null : Info.BackupBlockedReason;

    public bool Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }
}
