namespace MiriTo.App.ViewModels;

/// <summary>What New-job is making. Chosen once, on page 1 of the wizard, and matched by its tile.</summary>
public enum NewJobKind { Databases, Files }

/// <summary>
/// The main areas the window switches between.
/// </summary>
public enum Screen { Overview, Job, History, Settings }
