/*
 * Holds the result of one HTTP exchange with eBay: the request's method, URL, headers and body,
 * and the response's status, body, typed Data and error details. Callers set the properties, and
 * IsNotFound and IsRequestError derive flags from StatusCode and ErrorCategory. FormatDetails
 * turns the captured fields into log text, using FormatBody to indent JSON bodies.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

public class EbayResponse<TResult>
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Method { get; set; }
    public string Url { get; set; }
    public IList<string> RequestHeaders { get; } = new List<string>();
    public string RequestBody { get; set; }
    public string Body { get; set; }

    public TResult Data { get; set; }

    public string Error { get; set; }
    public string ErrorCode { get; set; }
    public string ErrorCategory { get; set; }
    public string RequestId { get; set; }
    public string Location { get; set; }

    public bool RateLimited { get; set; }
    public int DurationMs { get; set; }

    public bool IsNotFound => StatusCode == (int)HttpStatusCode.NotFound;

    /// <summary>
    /// The comparison ignores case, and a null ErrorCategory gives false.
    /// </summary>
    public bool IsRequestError => string.Equals(ErrorCategory, "Request", StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// An HTTP-style log entry for this exchange: the request line and its headers (if captured), plus the response line — status code, duration, and any
    /// request id / location headers, the response body and the error, if any.
    /// </summary>
    public string FormatDetails()
    {
        var details = new StringBuilder();

        details.AppendLine($"{Method} {Url}");
        foreach (var header in RequestHeaders)
            details.AppendLine(header);
        if (!string.IsNullOrEmpty(RequestBody))
            details.AppendLine(FormatBody(RequestBody));

        details.AppendLine();
        // A StatusCode of zero or less writes an empty line. Otherwise, status 404 with 120 ms and
        // RequestId "abc" gives "404 (120ms) request-id: abc".
        details.AppendLine(StatusCode > 0
            ? $"{StatusCode} ({DurationMs}ms){(string.IsNullOrEmpty(RequestId) ? string.Empty : $" request-id: {RequestId}")}{(string.IsNullOrEmpty(Location) ? string.Empty : $" location: {Location}")}"
            : string.Empty);

        if (!string.IsNullOrEmpty(Body))
            details.AppendLine(FormatBody(Body));

        if (!string.IsNullOrEmpty(Error))
        {
            details.AppendLine();
            details.AppendLine($"Error: {Error}");
        }

        // TrimEnd drops the trailing newline left by the last AppendLine before the text goes to
        // Truncate.
        return EbayLogService.Truncate(details.ToString().TrimEnd(), EbayDefaults.MaxLoggedBodyLength);
    }

    private static string FormatBody(string body)
    {
        try
        {
            // A body that parses as JSON is re-indented. If it parses to null, the raw body is
            // returned.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JToken>(body, EbayHttpClient.SerializerSettings)
                ?.ToString(Newtonsoft.Json.Formatting.Indented) ?? body;
        }
        catch
        {
            // Text that is not JSON falls back unchanged, so logging never throws on it.
            return body;
        }
    }
}
