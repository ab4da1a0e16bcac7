using System.Globalization;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Persists the eBay accounts
/// </summary>
public class EbayAccountService
{
    protected readonly IRepository<EbayAccount> _accountRepository;

    public EbayAccountService(IRepository<EbayAccount> accountRepository)
    {
        _accountRepository = accountRepository;
    }

    #region Methods

    /// <summary>
    /// Gets the accounts ordered for display
    /// </summary>
    /// <param name="showHidden">Whether to include inactive accounts</param>
    public virtual async Task<IList<EbayAccount>> GetAllAccountsAsync(bool showHidden = false)
    {
        return await _accountRepository.Table
            .Where(account => showHidden || account.Active)
            .OrderBy(account => account.DisplayOrder)
            .ThenBy(account => account.Id)
            .ToListAsync();
    }

    public virtual async Task<EbayAccount> GetAccountByIdAsync(int accountId)
    {
        return accountId > 0 ? await _accountRepository.GetByIdAsync(accountId) : null;
    }

    public virtual async Task InsertAccountAsync(EbayAccount account)
    {
        await _accountRepository.InsertAsync(account);
    }

    public virtual async Task UpdateAccountAsync(EbayAccount account)
    {
        account.UpdatedOnUtc = DateTime.UtcNow;
        await _accountRepository.UpdateAsync(account);
    }

    public virtual async Task DeleteAccountAsync(EbayAccount account)
    {
        await _accountRepository.DeleteAsync(account);
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the marketplace of the account; null when it is not supported
    /// </summary>
    public static EbayMarketplaceInfo GetMarketplace(EbayAccount account)
    {
        return EbayDefaults.GetMarketplace(account?.MarketplaceId);
    }

    /// <summary>
    /// Gets a value indicating whether the account is connected to eBay (application keys and a refresh token)
    /// </summary>
    public static bool HasCredentials(EbayAccount account)
    {
        return !string.IsNullOrWhiteSpace(account?.ClientId) && !string.IsNullOrWhiteSpace(account.ClientSecret)
            && !string.IsNullOrWhiteSpace(account.RefreshToken);
    }

    /// <summary>
    /// Gets a value indicating whether the account holds what the eBay consent needs
    /// </summary>
    public static bool HasApplicationKeys(EbayAccount account)
    {
        return !string.IsNullOrWhiteSpace(account?.ClientId) && !string.IsNullOrWhiteSpace(account.ClientSecret)
            && !string.IsNullOrWhiteSpace(account.RuName);
    }

    /// <summary>
    /// Parses a stored list of identifiers
    /// </summary>
    public static IList<int> ParseIds(string value)
    {
        return (value ?? string.Empty)
            .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(item => int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Formats a list of identifiers for storing; null when empty
    /// </summary>
    public static string FormatIds(IEnumerable<int> ids)
    {
        var values = (ids ?? []).Where(id => id > 0).Distinct().OrderBy(id => id).ToList();

        return values.Any() ? string.Join(",", values.Select(id => id.ToString(CultureInfo.InvariantCulture))) : null;
    }

    #endregion
}
