namespace MiriTo.Core.Updates;

/// <summary>How this installation may take an update (see InstallContext.Eligibility).</summary>
public enum UpdateEligibility
{
    /// <summary>A writable install folder: a new build can be placed in it, or an installer run.</summary>
    WritablePackage,
    /// <summary>The install folder already has the layout the in-place updater expects.</summary>
    AlreadyCurrentLayout,
    /// <summary>The folder cannot be written without elevation; only an installer can update it.</summary>
    NotWritable,
    /// <summary>Running from a build output folder; nothing is installed over it.</summary>
    DevelopmentBuild,
    /// <summary>Installed from a package the Store keeps up to date.</summary>
    StoreManaged,
}
