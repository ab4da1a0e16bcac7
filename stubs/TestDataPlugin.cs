// Stand-in for the licence client of the plugin's maker (its licence server cannot be reached from here).
// It always refuses: the licence reads as expired and the message says so. Nothing unlocks it.
namespace MelveVo.Plugin.Marketplace.Ebay;

/// <summary>
/// Stand-in of the client of the licence server: always answers that the licence has expired
/// </summary>
public class TestDataPlugin
{
    /// <summary>
    /// Gets the state of the licence
    /// </summary>
    public virtual Task<LicenseStatus> GetLicenseStatusAsync()
    {
        return Task.FromResult(LicenseStatus.Expired);
    }

    /// <summary>
    /// Gets the message that explains the state of the licence
    /// </summary>
    public virtual Task<string> GetMessageAboutLicenceAsync()
    {
        return Task.FromResult("The licence of the eBay marketplace plugin has expired. Synchronization with eBay is disabled.");
    }
}
