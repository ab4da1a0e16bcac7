/*
 * Only three problems fail the test: an unsupported marketplace, missing credentials or a failed
 * user lookup, each returning at once with Error set and the account untouched. Once the user
 * lookup succeeds, the eBay identity is written to the account and saved. After that, every check
 * (privileges, programs, configured policies, inventory location, signing key) can only add
 * warnings. One log entry at the end records the identity and the joined warnings.
 */
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

public partial class EbayManager
{
    /// <summary>
    /// Tests an eBay account: resolves the user, checks seller privileges and opted-in
    /// programs, and loads the account policies.
    /// </summary>
    public async Task<EbayConnectionResult> TestConnectionAsync(EbayAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        var result = new EbayConnectionResult();

        var marketplace = EbayAccountService.GetMarketplace(account);
        if (marketplace is null)
        {
            result.Error = "This marketplace is not supported yet. Adding it is a one-line entry in the marketplace catalog.";
            return result;
        }

        if (!EbayAccountService.HasCredentials(account))
        {
            result.Error = "Set the Client ID and Client Secret and their redirect URI first.";
            return result;
        }

        var user = await _ebayHttpClient.GetUserAsync(account);
        if (!user.IsSuccess)
        {
            await _logService.LogAsync(account, EbayLogType.Connection, EbayLogLevel.Error, $"Connection test failed: {user.Error}", user.FormatDetails());
            result.Error = user.Error;
            return result;
        }

        var info = user.Data ?? new UserResponse();
        // Read before RegistrationMarketplaceId is overwritten, so SignRequests is defaulted only
        // on the first link and later tests leave the saved setting as it is.
        var firstLink = string.IsNullOrEmpty(account.RegistrationMarketplaceId);

        // Values are cut to 50, 100 and 20 characters before storing.
        account.EbayUserId = CommonHelper.EnsureMaximumLength(info.UserId, 50);
        account.EbayUsername = CommonHelper.EnsureMaximumLength(info.Username, 100);
        account.RegistrationMarketplaceId = CommonHelper.EnsureMaximumLength(info.RegistrationMarketplaceId, 20);

        // A first link registering on a marketplace listed in SignatureMarketplaces, compared
        // case-insensitively, turns signing on; any other marketplace turns it off.
        if (firstLink && !string.IsNullOrEmpty(account.RegistrationMarketplaceId))
            account.SignRequests = EbayDefaults.SignatureMarketplaces.Contains(account.RegistrationMarketplaceId,
                StringComparer.InvariantCultureIgnoreCase);

        // Saved before the remaining checks, so the identity is kept even when they warn.
        await _accountService.UpdateAccountAsync(account);

        result.Username = info.Username;
        result.AccountType = info.AccountType;
        result.RegistrationMarketplaceId = info.RegistrationMarketplaceId;
        // The expiry comes from the stored account, not from the user response.
        result.RefreshTokenExpiresOnUtc = account.RefreshTokenExpiresOnUtc;

        var privileges = await _ebayHttpClient.GetPrivilegesAsync(account);
        // A missing SellerRegistrationCompleted gives no warning; only an explicit false does.
        if (!privileges.IsSuccess)
            result.Warnings.Add($"Seller privileges could not be retrieved: {privileges.Error}");
        else if (privileges.Data?.SellerRegistrationCompleted == false)
            result.Warnings.Add("The eBay seller account record is marked as incomplete.");

        var programs = await _ebayHttpClient.GetOptedInProgramsAsync(account);
        // A successful call whose program list is null or lacks the business policy program also
        // warns.
        if (!programs.IsSuccess)
            result.Warnings.Add($"Opted-in programs could not be retrieved: {programs.Error}");
        else if (programs.Data?.ProgramList?.Any(program =>
            string.Equals(program.ProgramType, EbayDefaults.BusinessPolicyProgram, StringComparison.InvariantCultureIgnoreCase)) != true)
            result.Warnings.Add("The account has not opted in to the Business Policies program - set #eBay level to SELLING_MANAGER_PRO first.");

        // Policies are requested with reload. Each configured policy id is checked against its own
        // kind's list, and only when all lists loaded without error.
        var (policies, policyError) = await GetPoliciesAsync(account, reload: true);
        if (!string.IsNullOrEmpty(policyError))
            result.Warnings.Add($"Policies could not be retrieved: {policyError}");
        else
        {
            AddPolicyWarning(account, result, account.FulfillmentPolicyId, policies.FulfillmentPolicies, "fulfillment");
            AddPolicyWarning(account, result, account.PaymentPolicyId, policies.PaymentPolicies, "payment");
            AddPolicyWarning(account, result, account.ReturnPolicyId, policies.ReturnPolicies, "return");
        }

        if (string.IsNullOrWhiteSpace(account.MerchantLocationKey))
            result.Warnings.Add("No inventory location (merchant location key) is configured - the priority chain resolves it at publish time, otherwise set one.");
        else
        {
            // The key is trimmed for the lookup; a not-found answer gets its own message before
            // the general failure.
            var location = await _ebayHttpClient.GetInventoryLocationAsync(account, account.MerchantLocationKey.Trim());
            if (location.IsNotFound)
                result.Warnings.Add($"Inventory location '{account.MerchantLocationKey}' was not found in this eBay account.");
            else if (!location.IsSuccess)
                result.Warnings.Add($"Inventory location could not be verified: {location.Error}");
        }

        if (account.SignRequests && EbaySigner.NeedsSigningKey(account))
            result.Warnings.Add("Message signing is enabled but no signing key pair is configured - enable Developer-managed key pair and generate one.");

        // Warning level when any check added a warning and Information otherwise, with the
        // warnings joined by " | ".
        await _logService.LogAsync(account, EbayLogType.Connection, result.Warnings.Any() ? EbayLogLevel.Warning : EbayLogLevel.Information,
            $"Connected as {info.Username} ({info.AccountType}) on {info.RegistrationMarketplaceId}." +
            (result.Warnings.Any() ? $" Warnings: {string.Join(" | ", result.Warnings)}" : string.Empty), user.FormatDetails());

        return result;
    }
}
