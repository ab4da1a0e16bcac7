/*
 * Nullable-annotated Newtonsoft.Json classes for an order's pricing and payment summaries, its
 * fulfillment program, and cancellation. They cover a cancel request sent with a legacy order id
 * and a reason, the create response with eligibility and warnings, and a search response listing
 * cancellation summaries. Money uses the shared Amount type, and dates are raw strings, some of
 * them wrapped in DateTimeValue.
 */
#nullable enable

using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

/// <summary>
/// Each component of the order total is a separate nullable Amount; nothing here checks that the
/// components add up to Total.
/// </summary>
public class OrderPricingSummary
{
    [JsonProperty("priceSubtotal")]
    public Amount? PriceSubtotal { get; set; }
    [JsonProperty("priceDiscount")]
    public Amount? PriceDiscount { get; set; }
    [JsonProperty("deliveryCost")]
    public Amount? DeliveryCost { get; set; }
    [JsonProperty("deliveryDiscount")]
    public Amount? DeliveryDiscount { get; set; }
    [JsonProperty("adjustment")]
    public Amount? Adjustment { get; set; }
    [JsonProperty("fee")]
    public Amount? Fee { get; set; }
    [JsonProperty("tax")]
    public Amount? Tax { get; set; }
    [JsonProperty("total")]
    public Amount? Total { get; set; }
}

/// <summary>
/// Payments and refunds are lists, so one order can hold several of each; TotalDueSeller is read as
/// its own value and is not summed here.
/// </summary>
public class PaymentSummary
{
    [JsonProperty("payments")]
    public List<Payment>? Payments { get; set; }
    [JsonProperty("refunds")]
    public List<OrderRefund>? Refunds { get; set; }
    [JsonProperty("totalDueSeller")]
    public Amount? TotalDueSeller { get; set; }
}

public class Payment
{
    [JsonProperty("paymentMethod")]
    public string? PaymentMethod { get; set; }
    [JsonProperty("paymentStatus")]
    public string? PaymentStatus { get; set; }
    [JsonProperty("paymentDate")]
    public string? PaymentDate { get; set; }
    [JsonProperty("amount")]
    public Amount? Amount { get; set; }
}

public class OrderRefund
{
    [JsonProperty("amount")]
    public Amount? Amount { get; set; }
    [JsonProperty("refundDate")]
    public string? RefundDate { get; set; }
    [JsonProperty("refundStatus")]
    public string? RefundStatus { get; set; }
}

public class OrderProgram
{
    [JsonProperty("fulfillmentProgram")]
    public EbayFulfillmentProgram? FulfillmentProgram { get; set; }
}

public class EbayFulfillmentProgram
{
    [JsonProperty("fulfilledBy")]
    public string? FulfilledBy { get; set; }
}

/// <summary>
/// Serialized for a cancel request; BuyerPaidDate wraps its timestamp in a value object instead of
/// sending a bare string.
/// </summary>
public class CreateCancelRequest
{
    [JsonProperty("legacyOrderId")]
    public string? LegacyOrderId { get; set; }
    [JsonProperty("cancelReason")]
    public string? CancelReason { get; set; }
    [JsonProperty("buyerPaid")]
    public bool? BuyerPaid { get; set; }
    [JsonProperty("buyerPaidDate")]
    public DateTimeValue? BuyerPaidDate { get; set; }
}

/// <summary>
/// Wraps a date string as an object with a single value key; the string is neither parsed nor
/// validated.
/// </summary>
public class DateTimeValue
{
    [JsonProperty("value")]
    public string? Value { get; set; }
}

public class CreateCancelResponse
{
    [JsonProperty("cancelId")]
    public string? CancelId { get; set; }
    [JsonProperty("orderEligibilityResult")]
    public OrderEligibilityResult? OrderEligibilityResult { get; set; }
    [JsonProperty("warnings")]
    public List<EbayError>? Warnings { get; set; }
}

/// <summary>
/// Eligible stays null when the key is absent, and both reason lists are null, not empty, when
/// missing.
/// </summary>
public class OrderEligibilityResult
{
    [JsonProperty("eligible")]
    public bool? Eligible { get; set; }
    [JsonProperty("failureReason")]
    public List<string>? FailureReason { get; set; }
    [JsonProperty("eligibleCancelReason")]
    public List<string>? EligibleCancelReason { get; set; }
    [JsonProperty("legacyOrderId")]
    public string? LegacyOrderId { get; set; }
}

/// <summary>
/// Total is read independently of the Cancellations list and may differ from its count.
/// </summary>
public class FindCancelResponse
{
    [JsonProperty("cancellations")]
    public List<CancelSummary>? Cancellations { get; set; }
    [JsonProperty("total")]
    public int? Total { get; set; }
}

public class CancelSummary
{
    [JsonProperty("cancelId")]
    public string? CancelId { get; set; }
    [JsonProperty("legacyOrderId")]
    public string? LegacyOrderId { get; set; }
    [JsonProperty("cancelState")]
    public string? CancelState { get; set; }
    [JsonProperty("cancelStatus")]
    public string? CancelStatus { get; set; }
    [JsonProperty("requestorType")]
    public string? RequestorType { get; set; }
    [JsonProperty("cancelReason")]
    public string? CancelReason { get; set; }
    [JsonProperty("cancelRequestDate")]
    public DateTimeValue? CancelRequestDate { get; set; }
}
