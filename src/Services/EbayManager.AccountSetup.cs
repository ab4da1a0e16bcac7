using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain;
using Nop.Services.Stores;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// High-level eBay operations: OAuth consent, policies, program opt-in and inventory location
/// </summary>
public partial class EbayManager
{
    #region Methods

    /// <summary>
    /// Returns the account selected by the OAuth state parameter.
    /// The state format is accountId.opaqueCsrfToken; the complete token is compared server-side,
    /// so an account id in eBay's opaque state value cannot be replayed against another account.
    /// </summary>
    /// <param name="state">OAuth state parameter</param>
    public virtual async Task<EbayAccount> GetAccountByOAuthStateAsync(string state)
    {
        if (string.IsNullOrWhiteSpace(state))
            return null;

        state = state.Trim();

        var separatorIndex = state.IndexOf('.');
        if (separatorIndex <= 0 || !int.TryParse(state[..separatorIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out var accountId))
            return null;

        var account = await _accountService.GetAccountByIdAsync(accountId);

        if (account == null
            || string.IsNullOrEmpty(account.OAuthState)
            || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(account.OAuthState), System.Text.Encoding.UTF8.GetBytes(state)))
        {
            return null;
        }

        // A stolen authorization URL would otherwise stay usable indefinitely; the state is
        // valid for a bounded window after it is issued.
        if (!account.OAuthStateCreatedUtc.HasValue
            || account.OAuthStateCreatedUtc.Value.Add(EbayDefaults.OAuthStateLifetime) < DateTime.UtcNow)
        {
            return null;
        }

        return account;
    }

    /// <summary>
    /// Completes OAuth consent by exchanging eBay's authorization code for refresh/access tokens
    /// </summary>
    /// <param name="account">Account the authorization belongs to</param>
    /// <param name="code">Authorization code returned by eBay</param>
    public virtual async Task<string> CompleteConsentAsync(EbayAccount account, string code)
    {
        // Irrespective of the outcome the state value is single-use
        account.OAuthState = null;
        account.OAuthStateCreatedUtc = null;

        if (string.IsNullOrWhiteSpace(code))
        {
            await _accountService.UpdateAccountAsync(account);
            await _logService.LogAsync(account, EbayLogType.Connection, EbayLogLevel.Warning,
                EbayDefaults.Log.ConnectionAuthorizationDenied);
            return null;
        }

        var response = await _ebayHttpClient.ExchangeAuthorizationCodeAsync(account, code.Trim());

        if (!response.IsSuccess)
        {
            await _accountService.UpdateAccountAsync(account);
            await _logService.LogAsync(account, EbayLogType.Connection, EbayLogLevel.Error,
                EbayDefaults.Log.ConnectionAuthorizationFailedPrefix + response.Error, response.FormatDetails());

            return response.Error;
        }

        // A re-consent can grant a different refresh token (and may issue a new one even
        // before the old one expires), so stale access tokens must not outlive the old grant.
        EbayHttpClient.ClearTokens(account);

        account.RefreshToken = response.Data.RefreshToken;
        account.RefreshTokenExpiresOnUtc = response.Data.RefreshTokenExpiresIn > 0
            ? DateTime.UtcNow.AddSeconds(response.Data.RefreshTokenExpiresIn.Value)
            : null;

        await _accountService.UpdateAccountAsync(account);
        await _logService.LogAsync(account, EbayLogType.Connection, EbayLogLevel.Success,
            $"{EbayDefaults.Log.ConnectionAuthorized} {account.RefreshTokenExpiresOnUtc}", response.FormatDetails());

        return null;
    }

    /// <summary>
    /// Disconnects the account from eBay by dropping all of its tokens
    /// </summary>
    /// <param name="account">Account</param>
    public virtual async Task DisconnectAsync(EbayAccount account)
    {
        EbayHttpClient.ClearTokens(account);
        account.RefreshToken = null;
        account.RefreshTokenExpiresOnUtc = null;
        account.EbayUserId = null;
        account.EbayUsername = null;
        account.RegistrationMarketplaceId = null;
        account.OAuthState = null;
        account.OAuthStateCreatedUtc = null;

        await _accountService.UpdateAccountAsync(account);
        await ClearCacheAsync();
        await _logService.LogAsync(account, EbayLogType.Connection, EbayLogLevel.Warning, EbayDefaults.Log.ConnectionDisconnected);
    }

    /// <summary>
    /// Obtains the account policies, preferring a cached copy unless the reload is requested
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="reload">Whether to bypass the cache</param>
    public virtual async Task<(EbayPolicies policies, string error)> GetPoliciesAsync(EbayAccount account, bool reload)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(EbayDefaults.PoliciesCacheKey, account.Id);
        cacheKey.CacheTime = EbayDefaults.PoliciesCacheTime;

        if (!reload)
        {
            var cached = await _staticCacheManager.GetAsync(cacheKey, (EbayPolicies)null);
            if (cached != null)
                return (cached, null);
        }

        if (!EbayAccountService.HasCredentials(account))
            return (new EbayPolicies(), EbayDefaults.Log.ClientIdClientSecretRequired);

        var fulfillmentResponse = await _ebayHttpClient.GetFulfillmentPoliciesAsync(account);

        var paymentResponse = fulfillmentResponse.IsSuccess ? await _ebayHttpClient.GetPaymentPoliciesAsync(account) : null;
        var returnResponse = paymentResponse?.IsSuccess == true ? await _ebayHttpClient.GetReturnPoliciesAsync(account) : null;
        var failedDetails = !fulfillmentResponse.IsSuccess ? fulfillmentResponse.FormatDetails()
            : paymentResponse?.IsSuccess != true ? paymentResponse?.FormatDetails()
            : returnResponse?.IsSuccess != true ? returnResponse?.FormatDetails()
            : null;

        if (failedDetails is not null)
        {
            var failedError = !fulfillmentResponse.IsSuccess ? fulfillmentResponse.Error
                : paymentResponse?.IsSuccess != true ? paymentResponse?.Error
                : returnResponse?.Error;

            await _logService.LogAsync(account, EbayLogType.Catalog, EbayLogLevel.Error,
                EbayDefaults.Log.PoliciesFailedPrefix + failedError, failedDetails);

            return (new EbayPolicies(), failedError);
        }

        var policies = new EbayPolicies
        {
            FulfillmentPolicies = (fulfillmentResponse.Data?.FulfillmentPolicies ?? [])
                .Where(policy => !string.IsNullOrEmpty(policy.FulfillmentPolicyId))
                .Select(policy => new EbayPolicyInfo { Id = policy.FulfillmentPolicyId, Name = policy.Name })
                .ToList(),
            PaymentPolicies = (paymentResponse.Data?.PaymentPolicies ?? [])
                .Where(policy => !string.IsNullOrEmpty(policy.PaymentPolicyId))
                .Select(policy => new EbayPolicyInfo { Id = policy.PaymentPolicyId, Name = policy.Name })
                .ToList(),
            ReturnPolicies = (returnResponse.Data?.ReturnPolicies ?? [])
                .Where(policy => !string.IsNullOrEmpty(policy.ReturnPolicyId))
                .Select(policy => new EbayPolicyInfo { Id = policy.ReturnPolicyId, Name = policy.Name })
                .ToList()
        };

        await _staticCacheManager.SetAsync(cacheKey, policies);
        await _logService.LogAsync(account, EbayLogType.Policy, EbayLogLevel.Success,
            $"{EbayDefaults.Log.PoliciesLoadedPrefix}{account.MarketplaceId}: {policies.FulfillmentPolicies.Count} {EbayDefaults.Log.PoliciesLoadedFulfillmentMiddle}{policies.PaymentPolicies.Count} {EbayDefaults.Log.PoliciesLoadedPaymentMiddle}{policies.ReturnPolicies.Count}{EbayDefaults.Log.PoliciesLoadedSuffix}");

        return (policies, null);
    }

    /// <summary>
    /// Gets the account policies currently held in cache, without querying eBay
    /// </summary>
    /// <param name="account">Account</param>
    public virtual async Task<EbayPolicies> GetCachedPoliciesAsync(EbayAccount account)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(EbayDefaults.PoliciesCacheKey, account.Id);
        return await _staticCacheManager.GetAsync(cacheKey, (EbayPolicies)null);
    }

    /// <summary>
    /// Identifies the seller account's businesses with eBay Business Policies
    /// </summary>
    /// <param name="account">Account</param>
    public virtual async Task<string> OptInToBusinessPoliciesAsync(EbayAccount account)
    {
        if (!EbayAccountService.HasCredentials(account))
            return EbayDefaults.Log.ClientIdClientSecretRequired;

        var response = await _ebayHttpClient.OptInToProgramAsync(account, EbayDefaults.BusinessPolicyProgram);

        if (!response.IsSuccess && response.StatusCode != (int)HttpStatusCode.Conflict)
        {
            await _logService.LogAsync(account, EbayLogType.Catalog, EbayLogLevel.Error,
                EbayDefaults.Log.OptInFailedPrefix + response.Error, response.FormatDetails());

            return response.Error;
        }

        await _logService.LogAsync(account, EbayLogType.Catalog, EbayLogLevel.Success,
            response.StatusCode == (int)HttpStatusCode.Conflict ? EbayDefaults.Log.OptInAlreadyRegistered : EbayDefaults.Log.OptInSuccess,
            response.FormatDetails());

        return null;
    }

    /// <summary>
    /// Creates (or reuses) the merchant inventory location eBay requires before offers can be published
    /// </summary>
    /// <param name="account">Account</param>
    public virtual async Task<string> CreateInventoryLocationAsync(EbayAccount account)
    {
        if (!EbayAccountService.HasCredentials(account))
            return EbayDefaults.Log.ClientIdClientSecretRequired;

        if (string.IsNullOrWhiteSpace(account.MerchantLocationKey))
            return EbayDefaults.Log.MerchantLocationKeyRequired;

        // A location needs a country code and either a full city + region pair, or a postal code.
        var hasCountry = !string.IsNullOrWhiteSpace(account.LocationCountryCode);
        var hasCityRegion = !string.IsNullOrWhiteSpace(account.LocationCity) && !string.IsNullOrWhiteSpace(account.LocationStateOrProvince);

        if (!hasCountry || (!hasCityRegion && string.IsNullOrWhiteSpace(account.LocationPostalCode)))
            return EbayDefaults.Log.MerchantLocationRequired;

        var store = await _storeService.GetStoreByIdAsync(account.StoreId);

        var location = new InventoryLocationFull
        {
            Location = new LocationDetails
            {
                Address = new LocationAddress
                {
                    AddressLine1 = string.IsNullOrWhiteSpace(account.LocationAddressLine1) ? null : account.LocationAddressLine1.Trim(),
                    City = string.IsNullOrWhiteSpace(account.LocationCity) ? null : account.LocationCity.Trim(),
                    StateOrProvince = string.IsNullOrWhiteSpace(account.LocationStateOrProvince) ? null : account.LocationStateOrProvince.Trim(),
                    PostalCode = string.IsNullOrWhiteSpace(account.LocationPostalCode) ? null : account.LocationPostalCode.Trim(),
                    Country = account.LocationCountryCode.Trim().ToUpperInvariant()
                }
            },
            LocationTypes = [EbayDefaults.LocationType],
            MerchantLocationStatus = EbayDefaults.LocationEnabledStatus,
            Name = CommonHelper.EnsureMaximumLength(store?.Name ?? account.Name, 1000)
        };

        var response = await _ebayHttpClient.CreateInventoryLocationAsync(account, account.MerchantLocationKey.Trim(), location);

        if (!response.IsSuccess && response.StatusCode != (int)HttpStatusCode.Conflict)
        {
            await _logService.LogAsync(account, EbayLogType.Catalog, EbayLogLevel.Error,
                $"{EbayDefaults.Log.InventoryLocationPrefix}{account.MerchantLocationKey}{EbayDefaults.Log.InventoryLocationCreateFailedPrefix}{response.Error}",
                response.FormatDetails());

            return response.Error;
        }

        await _logService.LogAsync(account, EbayLogType.Catalog, EbayLogLevel.Success,
            response.StatusCode == (int)HttpStatusCode.Conflict
                ? $"{EbayDefaults.Log.InventoryLocationPrefix}{account.MerchantLocationKey}{EbayDefaults.Log.InventoryLocationAlreadyExists}"
                : $"{EbayDefaults.Log.InventoryLocationPrefix}{account.MerchantLocationKey}{EbayDefaults.Log.InventoryLocationCreatedSuffix}",
            response.FormatDetails());

        return null;
    }

    /// <summary>
    /// Creates the RSA key pair eBay needs to sign requests and stores the private key
    /// </summary>
    /// <param name="account">Account</param>
    public virtual async Task<string> CreateSigningKeyAsync(EbayAccount account)
    {
        if (string.IsNullOrWhiteSpace(account.ClientId) || string.IsNullOrWhiteSpace(account.ClientSecret))
            return EbayDefaults.Log.ClientIdClientSecretRequired;

        return await _signer.CreateSigningKeyAsync(account);
    }

    #endregion
}
