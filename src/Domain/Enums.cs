namespace MelveVo.Plugin.Marketplace.Ebay.Domain;

/// <summary>
/// Represents the state of a listing row
/// </summary>
public enum EbayListingStatus
{
    Pending = 0,
    Submitted = 10,
    Active = 20,
    Inactive = 30,
    Error = 40,
    Abandoned = 50,
    Skipped = 60,
    Removed = 70
}

/// <summary>
/// Represents the result of an order import
/// </summary>
public enum EbayOrderImportStatus
{
    Imported = 0,
    Skipped = 10,
    Failed = 20
}

/// <summary>
/// Represents the state of the tracking upload of an order
/// </summary>
public enum EbayTrackingStatus
{
    NotRequired = 0,
    Pending = 10,
    Sent = 20,
    Failed = 30,
    Abandoned = 40
}

/// <summary>
/// Represents the activity a log entry belongs to
/// </summary>
public enum EbayLogType
{
    General = 0,
    Connection = 10,
    OAuth = 20,
    Policy = 30,
    Catalog = 40,
    Listing = 50,
    Offer = 60,
    PriceQuantity = 70,
    OrderImport = 80,
    Cancellation = 90,
    Tracking = 100,
    Maintenance = 110
}

/// <summary>
/// Represents the level of a log entry
/// </summary>
public enum EbayLogLevel
{
    Information = 0,
    Success = 10,
    Warning = 20,
    Error = 30
}

/// <summary>
/// Represents how products get into the listing queue
/// </summary>
public enum ListingMode
{
    Manual = 0,
    Automatic = 10
}

/// <summary>
/// Represents the product value that makes the eBay SKU
/// </summary>
public enum ProductKey
{
    Sku = 0,
    Gtin = 10,
    ManufacturerPartNumber = 20,
    Id = 30
}

/// <summary>
/// Represents what the import does with an order line of an unknown product
/// </summary>
public enum UnknownProductBehaviour
{
    CreateUnpublishedProduct = 0,
    SkipOrder = 10,
    UseOneVirtualProduct = 20
}

/// <summary>
/// Represents the enum extensions
/// </summary>
public static class EnumExtensions
{
    /// <summary>
    /// Gets the stored value of an enum
    /// </summary>
    public static int ToInt(this Enum value)
    {
        return Convert.ToInt32(value);
    }
}
