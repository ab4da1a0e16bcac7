namespace MelveVo.Plugin.Marketplace.Ebay;

/// <summary>
/// Represents the armour of the keys eBay hands out
/// </summary>
public static class EbayKeys
{
    /// <summary>
    /// Gets the header of a PEM public key
    /// </summary>
    public static string PemHeader => "-----BEGIN PUBLIC KEY-----";

    /// <summary>
    /// Gets the footer of a PEM public key
    /// </summary>
    public static string PemFooter => "-----END PUBLIC KEY-----";
}
