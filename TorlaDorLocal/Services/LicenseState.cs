/*
 * Immutable license snapshot; trial and licensed states both let the app run.
 */
namespace TorlaDor.Local.Services;

public sealed record LicenseState(
    LicenseStatus Status,
    int Tier,
    DateTimeOffset? ExpiresAt,
    int TrialDaysLeft,
    string Message)
{
    public bool CanRun => Status != LicenseStatus.Locked;
}
