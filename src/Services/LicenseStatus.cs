namespace NordaFen.Services;

/// <summary>
/// A licence check's outcome, as the view model and the licence panel show it.
/// </summary>
public class LicenseStatus
{
    public LicenseState State { get; set; } = LicenseState.TrialExpired;
    /// <summary>True while the paid features may be used (running trial or active licence).</summary>
    public bool IsPro { get; set; }
    public int TrialDaysLeft { get; set; }
    public bool IsLifetime { get; set; }
    /// <summary>Days left before a subscription must be confirmed online again; null when not counting.</summary>
    public int? OfflineDaysRemaining { get; set; }
}
