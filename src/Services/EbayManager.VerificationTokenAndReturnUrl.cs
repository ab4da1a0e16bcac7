/*
 * Two account-level helpers: one hands out the account deletion verification token, the other
 * builds the store's OAuth return URL and flags whether it uses https.
 */
using System.Security.Cryptography;
using System.Web;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

public partial class EbayManager
{
    public async Task<string> GetAccountDeletionVerificationTokenAsync()
    {
        var settings = await LoadSettingsAsync();
        // Created on first use as 64 lowercase hex characters from a cryptographic generator and
        // saved for all stores, so every later call returns the same token.
        if (string.IsNullOrEmpty(settings.AccountDeletionVerificationToken))
        {
            settings.AccountDeletionVerificationToken = RandomNumberGenerator.GetHexString(stringLength: 64, lowercase: true);
            await _settingService.SaveSettingAsync(settings, setting => setting.AccountDeletionVerificationToken, 0, true);
        }

        return settings.AccountDeletionVerificationToken;
    }

    public async Task<(string ReturnUrl, bool IsSecure)> ComputeReturnUrlAsync(int storeId)
    {
        var returnUrl = await GetStoreUrlAsync(storeId) + EbayDefaults.OAuthCallbackPath;
        // A case-insensitive prefix check on the scheme name, so a store URL starting with HTTPS
        // counts as secure.
        var isSecure = returnUrl.StartsWith(Uri.UriSchemeHttps, StringComparison.InvariantCultureIgnoreCase);
        return (returnUrl, isSecure);
    }
}
