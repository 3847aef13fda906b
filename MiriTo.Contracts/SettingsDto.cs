namespace MiriTo.Contracts;

public sealed class SettingsDto
{
    public bool LaunchOnStartup { get; set; } = true;
    public CompressionProfile Compression { get; set; } = CompressionProfile.Balanced;
    public bool EncryptArchives { get; set; } = true;
    public bool HasEncryptionPassword { get; set; }
    /// <summary>When the archive password was last saved.</summary>
    public DateTime? ArchivePasswordSavedUtc { get; set; }
    /// <summary>Protected-string form. Never sent to the UI.</summary>
    public string? EncryptionPassword { get; set; }
    /// <summary>Empty means the Temp folder under Paths.Root (MIRITO_HOME when set).</summary>
    public string TempFolder { get; set; } = "";
    /// <summary>
    /// A plain count; it is separate from the per-job RetentionDto.
    /// </summary>
    public int Retention { get; set; } = 30;
    public bool WriteRecoveryKit { get; set; } = true;
    /// <summary>Also copy the recovery kit to the job's destinations.</summary>
    public bool CopyRescueToDestinations { get; set; }
    public bool PublishFleetStatus { get; set; } = true;
    /// <summary>When off, database names are left out of the published fleet status.</summary>
    public bool FleetIncludeDatabaseNames { get; set; }
    public int MaxParallelUploads { get; set; } = 3;
    /// <summary>
    /// Zero is the default.
    /// </summary>
    public int UploadThrottleMbps { get; set; }

    // Updates
    public bool CheckForUpdates { get; set; } = true;
    public UpdateChannel Channel { get; set; }
    /// <summary>
    /// Set as a literal default, so a settings object made fresh reports this version until
    /// something else sets it.
    /// </summary>
    public string Version { get; set; } = "4.2.1";
    public string? LatestVersion { get; set; }
    public DateTime? LastUpdateCheckUtc { get; set; }

    // Email service
    public string MailServiceEndpoint { get; set; } = "https://mail-relay.example/email-api/api.php";
    public bool HasMailServiceToken { get; set; }
    /// <summary>
    /// Paired with HasMailServiceToken so a stored token can be reported without sending it.
    /// </summary>
    public string? MailServiceToken { get; set; }
    public bool UseCustomSmtp { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public SmtpSecurity SmtpSecurity { get; set; }
    public string SmtpUser { get; set; } = "";
    /// <summary>
    /// Paired with HasSmtpPassword in the same way.
    /// </summary>
    public string? SmtpPassword { get; set; }
    public bool HasSmtpPassword { get; set; }
    public string SmtpFromAddress { get; set; } = "";
    public string SmtpFromName { get; set; } = "MiriTo Backup";
    public string ReplyTo { get; set; } = "";
    public string DefaultRecipients { get; set; } = "";
}
