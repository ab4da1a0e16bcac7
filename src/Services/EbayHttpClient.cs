/*
 * Wraps the eBay REST APIs used by the plugin. Each public method builds a URL and an optional
 * body and passes them to CallAsync. CallAsync gets an access token from GetAccessTokenAsync,
 * sends the request through SendAsync, and tries once more with a fresh token after a 401. Access
 * tokens live in a static cache shared by every instance; ClearTokens drops an account's entries.
 * SendAsync records the method, URL, masked headers, bodies, status, request id and duration into
 * an EbayResponse for logging. For the exception types it catches, failures come back as an
 * unsuccessful response instead of being thrown.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Represents the client of the eBay REST APIs
/// </summary>
public class EbayHttpClient
{
    #region Fields

    /// <summary>
    /// The cache is static, so it outlives each scoped instance and is shared by all of them. User
    /// tokens are keyed per account id and application tokens per sandbox flag and client id, so
    /// accounts that share application keys also share one application token.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Token, DateTime ExpiresOnUtc)> _tokens = new();

    protected readonly HttpClient _httpClient;

    #endregion

    #region Ctor

    /// <summary>
    /// The timeout, user agent and JSON Accept header are set as defaults on the injected client,
    /// so every request sent through it carries them.
    /// </summary>
    public EbayHttpClient(HttpClient httpClient)
    {
        httpClient.Timeout = TimeSpan.FromSeconds(EbayDefaults.RequestTimeoutSeconds);
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(EbayDefaults.UserAgent);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(MimeTypes.ApplicationJson));
        _httpClient = httpClient;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the settings of the JSON bodies
    /// </summary>
    public static JsonSerializerSettings SerializerSettings { get; } = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        Formatting = Formatting.None
    };

    /// <summary>
    /// Drops the access tokens of the account
    /// </summary>
    public static void ClearTokens(EbayAccount account)
    {
        // Both keys are removed, so the next call mints new tokens. Removing the application key
        // also affects other accounts with the same client id and sandbox flag.
        _tokens.TryRemove(GetUserTokenKey(account), out _);
        _tokens.TryRemove(GetApplicationTokenKey(account), out _);
    }

    /// <summary>
    /// Formats a date as eBay expects it
    /// </summary>
    public static string FormatDate(DateTime date)
    {
        // Local times are converted to UTC. Unspecified times are relabelled as UTC without
        // shifting the clock value, so callers must pass UTC or Local values.
        var utc = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);

        // The result has millisecond precision and a literal Z suffix, for example 2-digit fields
        // in the form yyyy-MM-ddTHH:mm:ss.fffZ.
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gets the SHA-256 digest of a text
    /// </summary>
    public static string GetHash(string text)
    {
        // Null is hashed as the empty string. The result is 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToLowerInvariant();
    }

    /// <summary>
    /// Formats eBay errors as one line each
    /// </summary>
    public static string FormatErrors(IEnumerable<EbayError> errors)
    {
        // Errors are joined one per line. For example, an error with id 1, message M, a different
        // long message L and one parameter n=v becomes "1 M (L) [n=v]". When the id is null, Trim
        // removes the leading space.
        return string.Join(Environment.NewLine, (errors ?? []).Select(error =>
        {
            var text = $"{error.ErrorId} {error.Message}".Trim();
            if (!string.IsNullOrWhiteSpace(error.LongMessage) && error.LongMessage != error.Message)
                text += $" ({error.LongMessage})";
            // The Parameters list is preferred over Parameter, and parameters with empty values
            // are left out of the bracket list.
            var parameters = (error.Parameters ?? error.Parameter ?? []).Where(parameter => !string.IsNullOrEmpty(parameter.Value)).ToList();
            if (parameters.Any())
                text += $" [{string.Join(", ", parameters.Select(parameter => $"{parameter.Name}={parameter.Value}"))}]";

            return text;
        }));
    }

    /// <summary>
    /// Gets the warnings of a response body
    /// </summary>
    public static IEnumerable<EbayError> GetWarnings(string body)
    {
        try
        {
            // An empty or malformed body yields no warnings instead of throwing.
            return string.IsNullOrWhiteSpace(body)
                ? []
                : JsonConvert.DeserializeObject<EbayErrorResponse>(body, SerializerSettings)?.Warnings ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Masks a token for the log
    /// </summary>
    public static string MaskToken(string token)
    {
        if (string.IsNullOrEmpty(token))
            return token;

        // Tokens of 12 characters or fewer are fully starred, so little of a short value shows. A
        // 20-character token shows its first 6 and last 4 characters around an ellipsis.
        return token.Length <= 12 ? new string('*', token.Length) : $"{token[..6]}…{token[^4..]}";
    }

    /// <summary>
    /// User tokens depend on the account's own refresh token, so they are keyed by account id.
    /// </summary>
    protected static string GetUserTokenKey(EbayAccount account) => $"user:{account.Id}";

    /// <summary>
    /// Client-credentials tokens depend only on the application keys and environment, so the key
    /// uses the sandbox flag and client id.
    /// </summary>
    protected static string GetApplicationTokenKey(EbayAccount account) => $"application:{account.UseSandbox}:{account.ClientId}";

    /// <summary>
    /// Null becomes empty. The value is percent-encoded for use in both path segments and query
    /// values.
    /// </summary>
    protected static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);

    protected static string ApiUrl(EbayAccount account, string path) => EbayDefaults.GetApiHost(account.UseSandbox) + path;

    protected static string InventoryUrl(EbayAccount account, string path) => ApiUrl(account, EbayDefaults.InventoryPath + path);

    /// <summary>
    /// Fills the error members of a response from an eBay error body
    /// </summary>
    protected static void ReadError<T>(EbayResponse<T> response, string reasonPhrase)
    {
        // Two body shapes are read. One is an API error list under "errors", or under "error" when
        // that is an array. The other is the OAuth form, with an "error" string and an optional
        // "error_description".
        List<EbayError> errors = null;
        string description = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(response.Body) && JToken.Parse(response.Body) is JObject body)
            {
                errors = (body["errors"] as JArray ?? body["error"] as JArray)?.ToObject<List<EbayError>>();
                // For the OAuth form, the description is preferred and the bare error code is the
                // fallback.
                if (body["error"] is JValue oauthError)
                    description = body["error_description"]?.ToString() ?? oauthError.ToString();
            }
        }
        catch (JsonException)
        {
        }

        // Without parsed errors or an OAuth description, the text falls back to the status. For
        // example, status 404 with reason "Not Found" gives "HTTP 404 Not Found"; with a null
        // reason, Trim leaves "HTTP 404".
        response.Error = errors?.Any() == true
            ? FormatErrors(errors)
            : description ?? $"HTTP {response.StatusCode} {reasonPhrase}".Trim();
        // The code and category come from the first listed error. Both stay null for OAuth-style
        // or non-JSON bodies.
        response.ErrorCode = errors?.FirstOrDefault()?.ErrorId?.ToString(CultureInfo.InvariantCulture);
        response.ErrorCategory = errors?.FirstOrDefault()?.Category;
    }

    /// <summary>
    /// Sends a request, retrying calls that may be repeated while eBay refuses them over the rate limit or fails on its side
    /// </summary>
    protected virtual async Task<EbayResponse<T>> SendAsync<T>(Func<HttpRequestMessage> createRequest, string requestBody,
        IList<string> extraHeaders = null)
    {
        // The request body is stored as the text the caller passes, not read back from the
        // request, so token forms can be logged with their secrets masked.
        var response = new EbayResponse<T> { RequestBody = requestBody };
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The loop has no bound of its own. It ends at the break after a final attempt, or
            // when an exception is caught.
            for (var attempt = 1; ; attempt++)
            {
                // A new message is built for each attempt because HttpClient refuses to send the
                // same HttpRequestMessage twice.
                using var request = createRequest();
                response.Method = request.Method.Method;
                response.Url = request.RequestUri?.ToString();
                // The header list is cleared so that it describes only the last attempt.
                response.RequestHeaders.Clear();
                foreach (var header in request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
                {
                    var value = string.Join(", ", header.Value);
                    // The whole Authorization value, scheme included, goes through MaskToken. A
                    // Bearer header is therefore logged as "Bearer" plus an ellipsis and the last
                    // 4 characters.
                    response.RequestHeaders.Add($"{header.Key}: {(header.Key == "Authorization" ? MaskToken(value) : value)}");
                }
                // These extra lines are the signature details that CallAsync fills inside
                // createRequest, which has already run by this point in each attempt.
                foreach (var line in extraHeaders ?? [])
                    response.RequestHeaders.Add(line);

                using var httpResponse = await _httpClient.SendAsync(request);
                response.StatusCode = (int)httpResponse.StatusCode;
                response.IsSuccess = httpResponse.IsSuccessStatusCode;
                response.Body = await httpResponse.Content.ReadAsStringAsync();
                response.RequestId = httpResponse.Headers.TryGetValues(EbayDefaults.RequestIdHeader, out var ids) ? ids.FirstOrDefault() : null;
                response.Location = httpResponse.Headers.Location?.ToString();

                // Too Many Requests and any 5xx status count as temporary failures.
                var retriable = httpResponse.StatusCode == HttpStatusCode.TooManyRequests || response.StatusCode >= 500;
                // POST is excluded because repeating it could repeat a creation or a state change.
                // GET, PUT and DELETE may be retried.
                var idempotent = request.Method != HttpMethod.Post;
                if (retriable && idempotent && attempt < EbayDefaults.MaxAttemptsPerRequest)
                {
                    // Retry-After is honoured only when it is given as a delta. Otherwise the wait
                    // grows with the attempt: 1 second after the first attempt, 2 after the
                    // second, each capped at MaxRetryDelay.
                    var delay = httpResponse.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(attempt);
                    await Task.Delay(delay > EbayDefaults.MaxRetryDelay ? EbayDefaults.MaxRetryDelay : delay);
                    continue;
                }

                // This reflects only the final attempt, so a 429 that succeeded on retry is not
                // flagged.
                response.RateLimited = httpResponse.StatusCode == HttpStatusCode.TooManyRequests;
                if (response.IsSuccess)
                {
                    // A successful empty body, such as a 204 response, leaves Data at its default.
                    if (!string.IsNullOrWhiteSpace(response.Body))
                        response.Data = JsonConvert.DeserializeObject<T>(response.Body, SerializerSettings);
                }
                else
                    ReadError(response, httpResponse.ReasonPhrase);

                break;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            response.IsSuccess = false;
            response.Error = exception.Message;
        }

        // The duration covers every attempt, including retry delays.
        response.DurationMs = (int)stopwatch.ElapsedMilliseconds;

        return response;
    }

    /// <summary>
    /// Requests a token from the OAuth token endpoint
    /// </summary>
    protected virtual async Task<EbayResponse<TokenResponse>> RequestTokenAsync(EbayAccount account, IDictionary<string, string> form, string loggedForm)
    {
        // HTTP Basic credentials are the Base64 of the trimmed "clientId:clientSecret".
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{account.ClientId?.Trim()}:{account.ClientSecret?.Trim()}"));

        var response = await SendAsync<TokenResponse>(() =>
        {
            // Token requests are POSTs, so SendAsync never retries them on 429 or 5xx.
            var request = new HttpRequestMessage(HttpMethod.Post, EbayDefaults.GetTokenUrl(account.UseSandbox))
            {
                Content = new FormUrlEncodedContent(form)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);

            return request;
        }, loggedForm);

        //the captured body is logged, so the tokens in it are masked
        foreach (var token in new[] { response.Data?.AccessToken, response.Data?.RefreshToken }.Where(token => !string.IsNullOrEmpty(token)))
            response.Body = response.Body.Replace(token, MaskToken(token), StringComparison.Ordinal);

        return response;
    }

    /// <summary>
    /// Gets a valid access token of the account: a user token minted from the refresh token, or an application token
    /// </summary>
    protected virtual async Task<(string Token, EbayResponse<TokenResponse> Failure)> GetAccessTokenAsync(EbayAccount account, bool application)
    {
        // A cached token is reused only while its expiry lies beyond the renewal margin, so a
        // token is not handed out just before it lapses.
        var key = application ? GetApplicationTokenKey(account) : GetUserTokenKey(account);
        if (_tokens.TryGetValue(key, out var cached) && cached.ExpiresOnUtc > DateTime.UtcNow.Add(EbayDefaults.AccessTokenRenewalMargin))
            return (cached.Token, null);

        // The key check comes after the cache lookup, so a token already cached is still returned.
        if (string.IsNullOrWhiteSpace(account.ClientId) || string.IsNullOrWhiteSpace(account.ClientSecret))
            return (null, new EbayResponse<TokenResponse> { Error = EbayDefaults.Log.ClientIdClientSecretRequired });

        if (!application && string.IsNullOrWhiteSpace(account.RefreshToken))
            return (null, new EbayResponse<TokenResponse> { Error = "The account is not connected to eBay." });

        // User tokens use the refresh_token grant with the full scopes; application tokens use
        // client_credentials with the application scope. The logged forms carry only a masked
        // refresh token.
        var form = application
            ? new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["scope"] = EbayDefaults.ApplicationScope }
            : new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = account.RefreshToken.Trim(), ["scope"] = EbayDefaults.Scopes };
        var response = await RequestTokenAsync(account, form, application
            ? $"grant_type=client_credentials&scope={EbayDefaults.ApplicationScope}"
            : $"grant_type=refresh_token&refresh_token={MaskToken(account.RefreshToken)}");

        if (!response.IsSuccess || string.IsNullOrEmpty(response.Data?.AccessToken))
        {
            // A 400 on the refresh grant is reported as a rejected refresh token, with a prompt to
            // reconnect the account.
            if (!application && response.StatusCode == (int)HttpStatusCode.BadRequest)
                response.Error = $"eBay refused the refresh token ({response.Error}). Connect the account to eBay again.";
            // IsSuccess is forced false because a 2xx reply without an access token also reaches
            // this branch.
            response.IsSuccess = false;

            return (null, response);
        }

        // When eBay omits expires_in, 7200 seconds is assumed. For example, that token is cached
        // for two hours and reused until the renewal margin before then.
        _tokens[key] = (response.Data.AccessToken, DateTime.UtcNow.AddSeconds(response.Data.ExpiresIn ?? 7200));

        return (response.Data.AccessToken, null);
    }

    /// <summary>
    /// Calls an eBay API with an access token, and once more with a new token when eBay no longer accepts the cached one
    /// </summary>
    protected virtual async Task<EbayResponse<T>> CallAsync<T>(EbayAccount account, HttpMethod method, string url, object body = null,
        bool application = false, bool contentLanguage = false, bool postOrder = false)
    {
        // The body is serialized once. It is reused for every attempt, for signing and for the
        // log.
        var json = body is null ? null : JsonConvert.SerializeObject(body, SerializerSettings);

        for (var attempt = 1; ; attempt++)
        {
            // After a 401 the cached entry has been removed, so the second pass mints a new token.
            var (token, failure) = await GetAccessTokenAsync(account, application);
            if (token is null)
            {
                // The token failure is copied field by field because its type differs from the
                // requested response type; Data stays unset.
                return new EbayResponse<T>
                {
                    StatusCode = failure.StatusCode,
                    Method = failure.Method,
                    Url = failure.Url,
                    Body = failure.Body,
                    RequestBody = failure.RequestBody,
                    Error = failure.Error,
                    ErrorCode = failure.ErrorCode,
                    ErrorCategory = failure.ErrorCategory,
                    RateLimited = failure.RateLimited,
                    DurationMs = failure.DurationMs
                };
            }

            // Signing needs all of these: a post-order call, the account flag, and both signing
            // key values.
            var signed = postOrder && account.SignRequests
                && !string.IsNullOrEmpty(account.SigningKeyJwe) && !string.IsNullOrEmpty(account.SigningPrivateKey);
            var signatureDetails = new List<string>();
            var response = await SendAsync<T>(() =>
            {
                var request = new HttpRequestMessage(method, url);
                // Post-order calls send the token under the IAF scheme; all other calls use
                // Bearer.
                request.Headers.Authorization = new AuthenticationHeaderValue(postOrder ? "IAF" : "Bearer", token);
                if (!string.IsNullOrEmpty(account.MarketplaceId))
                    request.Headers.TryAddWithoutValidation(EbayDefaults.MarketplaceHeader, account.MarketplaceId);
                if (json is not null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(MimeTypes.ApplicationJson);
                }
                // The content language is taken from the account, then the marketplace locale,
                // then en-US.
                if (contentLanguage)
                    request.Content.Headers.ContentLanguage.Add(account.ContentLanguage ?? EbayAccountService.GetMarketplace(account)?.Locale ?? "en-US");
                if (signed)
                {
                    // The list is cleared and refilled because createRequest runs again on each
                    // retry, and the signature is computed over the new request.
                    signatureDetails.Clear();
                    signatureDetails.AddRange(EbaySigner.Sign(request, json, account.SigningKeyJwe, account.SigningPrivateKey));
                }

                return request;
            }, json, signatureDetails);

            // Only the first 401 triggers a retry. A second 401 is returned to the caller.
            if (response.StatusCode == (int)HttpStatusCode.Unauthorized && attempt == 1)
            {
                _tokens.TryRemove(application ? GetApplicationTokenKey(account) : GetUserTokenKey(account), out _);
                continue;
            }

            return response;
        }
    }

    #endregion

    #region OAuth and keys

    /// <summary>
    /// Exchanges the authorization code of the consent for a refresh token
    /// </summary>
    public virtual async Task<EbayResponse<TokenResponse>> ExchangeAuthorizationCodeAsync(EbayAccount account, string code)
    {
        // The redirect_uri is the trimmed RuName.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = account.RuName?.Trim()
        };

        // The authorization code is masked in the logged form.
        return await RequestTokenAsync(account, form, $"grant_type=authorization_code&code={MaskToken(code)}&redirect_uri={account.RuName}");
    }

    public virtual async Task<EbayResponse<SigningKey>> CreateSigningKeyAsync(EbayAccount account)
    {
        // This call uses the apiz host and an application token, not the user's token.
        return await CallAsync<SigningKey>(account, HttpMethod.Post, EbayDefaults.GetApizHost(account.UseSandbox) + EbayDefaults.SigningKeyPath,
            new CreateSigningKeyRequest { SigningKeyCipher = EbayDefaults.SigningKeyCipher }, application: true);
    }

    public virtual async Task<EbayResponse<PublicKey>> GetNotificationPublicKeyAsync(EbayAccount account, string publicKeyId)
    {
        // The public key is fetched with an application token.
        return await CallAsync<PublicKey>(account, HttpMethod.Get,
            ApiUrl(account, $"{EbayDefaults.NotificationPublicKeyPath}/{Escape(publicKeyId)}"), application: true);
    }

    #endregion

    #region Account

    public virtual async Task<EbayResponse<UserResponse>> GetUserAsync(EbayAccount account)
    {
        // The identity endpoint uses the apiz host with the user's token.
        return await CallAsync<UserResponse>(account, HttpMethod.Get, EbayDefaults.GetApizHost(account.UseSandbox) + EbayDefaults.IdentityUserPath);
    }

    public virtual async Task<EbayResponse<SellingPrivileges>> GetPrivilegesAsync(EbayAccount account)
    {
        return await CallAsync<SellingPrivileges>(account, HttpMethod.Get, ApiUrl(account, $"{EbayDefaults.AccountPath}/privilege"));
    }

    public virtual async Task<EbayResponse<Programs>> GetOptedInProgramsAsync(EbayAccount account)
    {
        return await CallAsync<Programs>(account, HttpMethod.Get, ApiUrl(account, $"{EbayDefaults.AccountPath}/program/get_opted_in_programs"));
    }

    public virtual async Task<EbayResponse<BaseResponse>> OptInToProgramAsync(EbayAccount account, string programType)
    {
        // As a POST, the opt-in is not retried on rate limits or server errors.
        return await CallAsync<BaseResponse>(account, HttpMethod.Post, ApiUrl(account, $"{EbayDefaults.AccountPath}/program/opt_in"),
            new Program { ProgramType = programType });
    }

    public virtual async Task<EbayResponse<FulfillmentPolicyResponse>> GetFulfillmentPoliciesAsync(EbayAccount account)
    {
        // Policies are filtered to the account's marketplace; the policy calls below do the same.
        return await CallAsync<FulfillmentPolicyResponse>(account, HttpMethod.Get,
            ApiUrl(account, $"{EbayDefaults.AccountPath}/fulfillment_policy?marketplace_id={Escape(account.MarketplaceId)}"));
    }

    public virtual async Task<EbayResponse<PaymentPolicyResponse>> GetPaymentPoliciesAsync(EbayAccount account)
    {
        return await CallAsync<PaymentPolicyResponse>(account, HttpMethod.Get,
            ApiUrl(account, $"{EbayDefaults.AccountPath}/payment_policy?marketplace_id={Escape(account.MarketplaceId)}"));
    }

    public virtual async Task<EbayResponse<ReturnPolicyResponse>> GetReturnPoliciesAsync(EbayAccount account)
    {
        return await CallAsync<ReturnPolicyResponse>(account, HttpMethod.Get,
            ApiUrl(account, $"{EbayDefaults.AccountPath}/return_policy?marketplace_id={Escape(account.MarketplaceId)}"));
    }

    #endregion

    #region Taxonomy

    public virtual async Task<EbayResponse<BaseCategoryTree>> GetDefaultCategoryTreeIdAsync(EbayAccount account)
    {
        // Taxonomy calls use application tokens, so they work without the seller's refresh token.
        return await CallAsync<BaseCategoryTree>(account, HttpMethod.Get,
            ApiUrl(account, $"{EbayDefaults.TaxonomyPath}/get_default_category_tree_id?marketplace_id={Escape(account.MarketplaceId)}"), application: true);
    }

    public virtual async Task<EbayResponse<CategorySuggestionResponse>> GetCategorySuggestionsAsync(EbayAccount account, string categoryTreeId, string query)
    {
        return await CallAsync<CategorySuggestionResponse>(account, HttpMethod.Get,
            ApiUrl(account, $"{EbayDefaults.TaxonomyPath}/category_tree/{Escape(categoryTreeId)}/get_category_suggestions?q={Escape(query)}"), application: true);
    }

    public virtual async Task<EbayResponse<AspectMetadata>> GetItemAspectsForCategoryAsync(EbayAccount account, string categoryTreeId, string categoryId)
    {
        return await CallAsync<AspectMetadata>(account, HttpMethod.Get,
            ApiUrl(account, $"{EbayDefaults.TaxonomyPath}/category_tree/{Escape(categoryTreeId)}/get_item_aspects_for_category?category_id={Escape(categoryId)}"), application: true);
    }

    #endregion

    #region Inventory

    public virtual async Task<EbayResponse<BaseResponse>> CreateInventoryLocationAsync(EbayAccount account, string merchantLocationKey, InventoryLocationFull location)
    {
        // Creating a location is a POST, so it is not retried on 429 or 5xx.
        return await CallAsync<BaseResponse>(account, HttpMethod.Post, InventoryUrl(account, $"location/{Escape(merchantLocationKey)}"), location);
    }

    public virtual async Task<EbayResponse<InventoryLocationFull>> GetInventoryLocationAsync(EbayAccount account, string merchantLocationKey)
    {
        return await CallAsync<InventoryLocationFull>(account, HttpMethod.Get, InventoryUrl(account, $"location/{Escape(merchantLocationKey)}"));
    }

    public virtual async Task<EbayResponse<InventoryItems>> GetInventoryItemsAsync(EbayAccount account, int pageIndex)
    {
        return await CallAsync<InventoryItems>(account, HttpMethod.Get,
            InventoryUrl(account, $"inventory_item?limit={EbayDefaults.InventoryItemsPageSize}&offset={pageIndex}"));
    }

    public virtual async Task<EbayResponse<BaseResponse>> CreateOrReplaceInventoryItemAsync(EbayAccount account, string sku, InventoryItem item)
    {
        // A PUT with a Content-Language header; as a PUT it may be retried on 429 or 5xx.
        return await CallAsync<BaseResponse>(account, HttpMethod.Put, InventoryUrl(account, $"inventory_item/{Escape(sku)}"), item, contentLanguage: true);
    }

    public virtual async Task<EbayResponse<BaseResponse>> CreateOrReplaceInventoryItemGroupAsync(EbayAccount account, string groupKey, InventoryItemGroup group)
    {
        return await CallAsync<BaseResponse>(account, HttpMethod.Put, InventoryUrl(account, $"inventory_item_group/{Escape(groupKey)}"), group, contentLanguage: true);
    }

    public virtual async Task<EbayResponse<Offers>> GetOffersAsync(EbayAccount account, string sku)
    {
        return await CallAsync<Offers>(account, HttpMethod.Get, InventoryUrl(account, $"offer?sku={Escape(sku)}"));
    }

    public virtual async Task<EbayResponse<Offer>> GetOfferAsync(EbayAccount account, string offerId)
    {
        return await CallAsync<Offer>(account, HttpMethod.Get, InventoryUrl(account, $"offer/{Escape(offerId)}"));
    }

    public virtual async Task<EbayResponse<OfferResponse>> CreateOfferAsync(EbayAccount account, Offer offer)
    {
        // Creating an offer is a POST and is not retried, so one call cannot create two offers.
        return await CallAsync<OfferResponse>(account, HttpMethod.Post, InventoryUrl(account, "offer"), offer, contentLanguage: true);
    }

    public virtual async Task<EbayResponse<OfferResponse>> UpdateOfferAsync(EbayAccount account, string offerId, Offer offer)
    {
        return await CallAsync<OfferResponse>(account, HttpMethod.Put, InventoryUrl(account, $"offer/{Escape(offerId)}"), offer, contentLanguage: true);
    }

    public virtual async Task<EbayResponse<PublishResponse>> PublishOfferAsync(EbayAccount account, string offerId)
    {
        return await CallAsync<PublishResponse>(account, HttpMethod.Post, InventoryUrl(account, $"offer/{Escape(offerId)}/publish"));
    }

    public virtual async Task<EbayResponse<PublishResponse>> WithdrawOfferAsync(EbayAccount account, string offerId)
    {
        return await CallAsync<PublishResponse>(account, HttpMethod.Post, InventoryUrl(account, $"offer/{Escape(offerId)}/withdraw"));
    }

    public virtual async Task<EbayResponse<BaseResponse>> DeleteOfferAsync(EbayAccount account, string offerId)
    {
        // A DELETE may be retried on 429 or 5xx.
        return await CallAsync<BaseResponse>(account, HttpMethod.Delete, InventoryUrl(account, $"offer/{Escape(offerId)}"));
    }

    public virtual async Task<EbayResponse<PublishResponse>> PublishOfferByInventoryItemGroupAsync(EbayAccount account, string groupKey)
    {
        // The marketplace sent in the body comes from the account.
        return await CallAsync<PublishResponse>(account, HttpMethod.Post, InventoryUrl(account, "offer/publish_by_inventory_item_group"),
            new InventoryItemGroupRequest { InventoryItemGroupKey = groupKey, MarketplaceId = account.MarketplaceId });
    }

    public virtual async Task<EbayResponse<BaseResponse>> WithdrawOfferByInventoryItemGroupAsync(EbayAccount account, string groupKey)
    {
        return await CallAsync<BaseResponse>(account, HttpMethod.Post, InventoryUrl(account, "offer/withdraw_by_inventory_item_group"),
            new InventoryItemGroupRequest { InventoryItemGroupKey = groupKey, MarketplaceId = account.MarketplaceId });
    }

    public virtual async Task<EbayResponse<BulkPriceQuantityResponse>> BulkUpdatePriceQuantityAsync(EbayAccount account, IList<PriceQuantity> requests)
    {
        // The requests are copied into a new list before serialization.
        return await CallAsync<BulkPriceQuantityResponse>(account, HttpMethod.Post, InventoryUrl(account, "bulk_update_price_quantity"),
            new BulkPriceQuantityRequest { Requests = requests.ToList() });
    }

    #endregion

    #region Fulfillment

    public virtual async Task<EbayResponse<OrderSearchPagedCollection>> GetOrdersAsync(EbayAccount account, DateTime modifiedSinceUtc, int offset)
    {
        // The whole filter is escaped as one query value. It is open-ended, matching orders
        // modified at or after the given UTC time.
        var filter = Escape($"lastmodifieddate:[{FormatDate(modifiedSinceUtc)}..]");

        return await CallAsync<OrderSearchPagedCollection>(account, HttpMethod.Get,
            ApiUrl(account, $"{EbayDefaults.FulfillmentPath}/order?filter={filter}&limit={EbayDefaults.OrdersPageSize}&offset={offset}"));
    }

    public virtual async Task<EbayResponse<OrderSearchPagedCollection>> GetOrdersByIdsAsync(EbayAccount account, IList<string> orderIds)
    {
        // The ids are comma-joined before escaping, so the commas are sent percent-encoded.
        return await CallAsync<OrderSearchPagedCollection>(account, HttpMethod.Get,
            ApiUrl(account, $"{EbayDefaults.FulfillmentPath}/order?orderIds={Escape(string.Join(",", orderIds))}"));
    }

    public virtual async Task<EbayResponse<FulfillmentOrder>> GetOrderAsync(EbayAccount account, string orderId)
    {
        return await CallAsync<FulfillmentOrder>(account, HttpMethod.Get, ApiUrl(account, $"{EbayDefaults.FulfillmentPath}/order/{Escape(orderId)}"));
    }

    public virtual async Task<EbayResponse<BaseResponse>> CreateShippingFulfillmentAsync(EbayAccount account, string orderId, ShippingFulfillmentDetails details)
    {
        return await CallAsync<BaseResponse>(account, HttpMethod.Post,
            ApiUrl(account, $"{EbayDefaults.FulfillmentPath}/order/{Escape(orderId)}/shipping_fulfillment"), details);
    }

    public virtual async Task<EbayResponse<ShippingFulfillmentPagedCollection>> GetShippingFulfillmentsAsync(EbayAccount account, string orderId)
    {
        return await CallAsync<ShippingFulfillmentPagedCollection>(account, HttpMethod.Get,
            ApiUrl(account, $"{EbayDefaults.FulfillmentPath}/order/{Escape(orderId)}/shipping_fulfillment"));
    }

    public virtual async Task<EbayResponse<CreateCancelResponse>> CreateCancellationAsync(EbayAccount account, CreateCancelRequest request)
    {
        // Post-order calls use the IAF scheme and are signed when the account is set up for
        // signing.
        return await CallAsync<CreateCancelResponse>(account, HttpMethod.Post, ApiUrl(account, EbayDefaults.PostOrderCancellationPath), request, postOrder: true);
    }

    public virtual async Task<EbayResponse<BaseResponse>> ApproveCancellationAsync(EbayAccount account, string cancelId)
    {
        return await CallAsync<BaseResponse>(account, HttpMethod.Post,
            ApiUrl(account, $"{EbayDefaults.PostOrderCancellationPath}/{Escape(cancelId)}/approve"), postOrder: true);
    }

    #endregion
}
