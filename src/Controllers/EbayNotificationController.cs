using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Ebay.Controllers;

/// <summary>
/// Represents the controller that the EBAY site calls for Marketplace Account Deletion notifications.
/// </summary>
/// <remarks>
/// The controller stays public so the eBay marketplace system can reach it anonymously:
/// <list type="bullet">
/// <item><description>the endpoint verification code exchange (<c>challenge_code</c>),</description></item>
/// <item><description>notification deliveries, which carry the marketplace signature instead of credentials.</description></item>
/// </list>
/// </remarks>
[IgnoreAntiforgeryToken]
[CheckAccessPublicStore(true)]
[CheckAccessClosedStore(true)]
[CheckLanguageSeoCode(true)]
public class EbayNotificationController : BasePluginController
{
    #region Fields

    protected readonly EbayManager _ebayManager;

    #endregion

    #region Ctor

    public EbayNotificationController(EbayManager ebayManager)
    {
        _ebayManager = ebayManager;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Answer the eBay endpoint verification challenge
    /// </summary>
    /// <param name="challenge_code">Challenge code that eBay attaches to the verification call</param>
    /// <returns>
    /// A JSON result that contains the challenge response, a BAD REQUEST result when no challenge code
    /// is supplied, or a NOT FOUND result when no challenge response could be computed
    /// </returns>
    [HttpGet]
    public async Task<IActionResult> AccountDeletion(string challenge_code)
    {
        if (string.IsNullOrEmpty(challenge_code))
            return BadRequest();

        var endpointUrl = $"https://{Request.Host.Value}{Request.PathBase.Value}{Request.Path.Value}";

        var response = await _ebayManager.GetAccountDeletionChallengeResponseAsync(challenge_code, endpointUrl);
        if (string.IsNullOrEmpty(response))
            return NotFound();

        return Content(JsonConvert.SerializeObject(new { challengeResponse = response }), MimeTypes.ApplicationJson);
    }

    /// <summary>
    /// Handle a signed Marketplace Account Deletion notification
    /// </summary>
    /// <returns>
    /// HTTP 413 code when the body is too large, otherwise the status code that the notification handling returns
    /// </returns>
    [HttpPost]
    public async Task<IActionResult> AccountDeletion()
    {
        //the delivery is rejected before any data is read when its declared body is above the limit
        if (Request.ContentLength > EbayDefaults.MaxNotificationBodyLength)
            return StatusCode(StatusCodes.Status413PayloadTooLarge);

        //the declared body length is an advisory value, so the bytes that were actually read are enforced too,
        //and reading stops as soon as they pass the limit
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while (buffer.Length <= EbayDefaults.MaxNotificationBodyLength && (read = await Request.Body.ReadAsync(chunk)) > 0)
            buffer.Write(chunk, 0, read);
        if (buffer.Length > EbayDefaults.MaxNotificationBodyLength)
            return StatusCode(StatusCodes.Status413PayloadTooLarge);

        var rawBody = buffer.ToArray();

        //the notification signature header is passed along with the raw body
        var statusCode = await _ebayManager.HandleAccountDeletionNotificationAsync(
            Request.Headers[EbayDefaults.NotificationSignatureHeader], rawBody);

        return StatusCode(statusCode);
    }

    #endregion
}
