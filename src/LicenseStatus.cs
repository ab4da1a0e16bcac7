namespace MelveVo.Plugin.Marketplace.Ebay;

/// <summary>
/// Represents the state of the plugin licence
/// </summary>
public enum LicenseStatus
{
    Valid = 0,
    Trial = 10,
    Expired = 20,
    TrialExpired = 30
}
