namespace MiriTo.Core.Compliance;

/// <summary>Where one control stands for the period of an evidence pack.</summary>
public enum ControlStatus
{
    /// <summary>Every database (or job) in scope meets the control.</summary>
    Pass,
    /// <summary>Some do, or the evidence is incomplete or ageing.</summary>
    Warning,
    /// <summary>None do.</summary>
    Fail,
    /// <summary>Nothing is in scope, so there is nothing to assess.</summary>
    NotAssessed,
}
