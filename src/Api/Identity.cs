/*
 * Plain data classes that Newtonsoft.Json fills from a JSON user-account record, mapping each
 * camelCase key to a property through its JsonProperty attribute. UserResponse is the root and
 * nests an optional BusinessAccount, which has its own IdentityAddress, and an optional
 * IndividualAccount. There is no logic, so any key missing from the JSON leaves its property null.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

public class UserResponse
{
    [JsonProperty("userId")] public string UserId { get; set; }
    [JsonProperty("username")] public string Username { get; set; }
    [JsonProperty("accountType")] public string AccountType { get; set; }
    [JsonProperty("registrationMarketplaceId")] public string RegistrationMarketplaceId { get; set; }
    [JsonProperty("status")] public string Status { get; set; }
    /// <summary>
    /// Nothing here ties AccountType to which account block is present, so callers should expect
    /// either block to be null.
    /// </summary>
    [JsonProperty("businessAccount")] public BusinessAccount BusinessAccount { get; set; }
    [JsonProperty("individualAccount")] public IndividualAccount IndividualAccount { get; set; }
}

public class BusinessAccount
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("email")] public string Email { get; set; }
    [JsonProperty("address")] public IdentityAddress Address { get; set; }
}

public class IndividualAccount
{
    [JsonProperty("firstName")] public string FirstName { get; set; }
    [JsonProperty("lastName")] public string LastName { get; set; }
    [JsonProperty("email")] public string Email { get; set; }
}

public class IdentityAddress
{
    [JsonProperty("addressLine1")] public string AddressLine1 { get; set; }
    [JsonProperty("addressLine2")] public string AddressLine2 { get; set; }
    [JsonProperty("city")] public string City { get; set; }
    [JsonProperty("stateOrProvince")] public string StateOrProvince { get; set; }
    [JsonProperty("postalCode")] public string PostalCode { get; set; }
    [JsonProperty("country")] public string Country { get; set; }
}
