namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Represents the summary of a synchronization run
/// </summary>
public class EbayRunResult
{
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether another run of the same kind was in progress
    /// </summary>
    public bool IsBusy { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether eBay refused calls over the rate limit
    /// </summary>
    public bool RateLimited { get; set; }

    public IList<string> Errors { get; } = new List<string>();
}

/// <summary>
/// Represents the result of a connection test
/// </summary>
public class EbayConnectionResult
{
    public string Error { get; set; }
    public string Username { get; set; }
    public string AccountType { get; set; }
    public string RegistrationMarketplaceId { get; set; }
    public DateTime? RefreshTokenExpiresOnUtc { get; set; }
    public IList<string> Warnings { get; } = new List<string>();
}

/// <summary>
/// Represents the business policies of an account
/// </summary>
public class EbayPolicies
{
    public List<EbayPolicyInfo> FulfillmentPolicies { get; set; } = new();
    public List<EbayPolicyInfo> PaymentPolicies { get; set; } = new();
    public List<EbayPolicyInfo> ReturnPolicies { get; set; } = new();
}

/// <summary>
/// Represents a business policy
/// </summary>
public class EbayPolicyInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
}

/// <summary>
/// Represents a suggested eBay category
/// </summary>
public class EbayCategoryInfo
{
    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the names of the ancestors, from the root
    /// </summary>
    public string Path { get; set; }

    public string DisplayName => string.IsNullOrEmpty(Path) ? $"{Name} ({Id})" : $"{Path} / {Name} ({Id})";
}

/// <summary>
/// Represents the exception of a call refused over the eBay rate limit; it stops the run of an account
/// </summary>
public class EbayRateLimitException : Exception
{
    public EbayRateLimitException(string message) : base(message)
    {
    }
}
