/*
 * Enumerates licensing states: an active trial or license, and several expired states.
 */
namespace NordaFen.Services;

public enum LicenseState
{
    Trial,
    TrialExpired,
    Licensed,
    OfflineGraceExpired,
    LicenseExpired,
}
