/*
 * Newtonsoft.Json shapes for account-level replies. They cover three policy lists (fulfillment,
 * payment and return), each a list plus a total, along with enrolled programs, selling privileges
 * and the shared error envelope. TimeDuration is reused for both the fulfillment handling time and
 * the return period. Scalars are nullable or references, so absent keys stay null instead of
 * becoming false or zero.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

public class FulfillmentPolicyResponse
{
    [JsonProperty("fulfillmentPolicies")] public List<FulfillmentPolicy> FulfillmentPolicies { get; set; }
    [JsonProperty("total")] public int? Total { get; set; }
}

public class FulfillmentPolicy
{
    [JsonProperty("fulfillmentPolicyId")] public string FulfillmentPolicyId { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("marketplaceId")] public string MarketplaceId { get; set; }
    [JsonProperty("handlingTime")] public TimeDuration HandlingTime { get; set; }
}

public class PaymentPolicyResponse
{
    [JsonProperty("paymentPolicies")] public List<PaymentPolicy> PaymentPolicies { get; set; }
    [JsonProperty("total")] public int? Total { get; set; }
}

public class PaymentPolicy
{
    [JsonProperty("paymentPolicyId")] public string PaymentPolicyId { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("marketplaceId")] public string MarketplaceId { get; set; }
    [JsonProperty("immediatePay")] public bool? ImmediatePay { get; set; }
}

public class ReturnPolicyResponse
{
    [JsonProperty("returnPolicies")] public List<ReturnPolicy> ReturnPolicies { get; set; }
    [JsonProperty("total")] public int? Total { get; set; }
}

public class ReturnPolicy
{
    [JsonProperty("returnPolicyId")] public string ReturnPolicyId { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("marketplaceId")] public string MarketplaceId { get; set; }
    [JsonProperty("returnsAccepted")] public bool? ReturnsAccepted { get; set; }
    [JsonProperty("returnPeriod")] public TimeDuration ReturnPeriod { get; set; }
}

/// <summary>
/// A Value means nothing without its Unit, so the two are read as a pair wherever a duration
/// appears.
/// </summary>
public class TimeDuration
{
    [JsonProperty("unit")] public string Unit { get; set; }
    [JsonProperty("value")] public int? Value { get; set; }
}

public class Programs
{
    /// <summary>
    /// The property is named ProgramList because a C# member may not share the name of its
    /// enclosing type Programs, while the JSON key stays programs.
    /// </summary>
    [JsonProperty("programs")] public List<Program> ProgramList { get; set; }
}

public class Program
{
    [JsonProperty("programType")] public string ProgramType { get; set; }
}

public class SellingPrivileges
{
    [JsonProperty("sellerRegistrationCompleted")] public bool? SellerRegistrationCompleted { get; set; }
    [JsonProperty("sellingLimit")] public SellingLimit SellingLimit { get; set; }
}

public class SellingLimit
{
    [JsonProperty("amount")] public Amount Amount { get; set; }
    [JsonProperty("quantity")] public int? Quantity { get; set; }
}

public class EbayErrorResponse
{
    /// <summary>
    /// Errors and warnings share the EbayError shape, so one class parses both lists.
    /// </summary>
    [JsonProperty("errors")] public List<EbayError> Errors { get; set; }
    [JsonProperty("warnings")] public List<EbayError> Warnings { get; set; }
}

public class EbayError
{
    /// <summary>
    /// The id is a nullable 64-bit value, so an entry without an id still deserializes.
    /// </summary>
    [JsonProperty("errorId")] public long? ErrorId { get; set; }
    [JsonProperty("domain")] public string Domain { get; set; }
    [JsonProperty("subdomain")] public string Subdomain { get; set; }
    [JsonProperty("category")] public string Category { get; set; }
    [JsonProperty("message")] public string Message { get; set; }
    [JsonProperty("longMessage")] public string LongMessage { get; set; }
    [JsonProperty("inputRefIds")] public List<string> InputRefIds { get; set; }
    [JsonProperty("outputRefIds")] public List<string> OutputRefIds { get; set; }
    /// <summary>
    /// Separate properties bind the plural and singular keys, so parameters arriving under either
    /// key are kept, and code reading them has to check both.
    /// </summary>
    [JsonProperty("parameters")] public List<EbayErrorParameter> Parameters { get; set; }
    [JsonProperty("parameter")] public List<EbayErrorParameter> Parameter { get; set; }
    [JsonProperty("severity")] public string Severity { get; set; }
}

public class EbayErrorParameter
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("value")] public string Value { get; set; }
}
