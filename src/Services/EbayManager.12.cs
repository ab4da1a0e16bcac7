using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services.Logging;
using MelveVo.Plugin.Marketplace.Ebay.Validators;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.ExportImport;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Models.Catalog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace MelveVo.Plugin.Marketplace.Ebay.Services
{
    /// <summary>
    /// Ebay Manager
    /// </summary>
    public partial class EbayManager
    {
        /// <summary>
        /// Checks whether a cancel request for the order is in progress - cancellation initiated by the buyer,
        /// the request not yet closed
        /// </summary>
        public bool CancelRequestIsInProgress(EbayOrder order)
        {
            return order.CancelRequests.Any(item
                => string.Equals(item.CancelInitiator, EbayDefaults.CancelInitiatorBuyer, StringComparison.InvariantCultureIgnoreCase)
                    && string.Equals(item.CancelRequestState, EbayDefaults.CancelRequestStateRequested, StringComparison.InvariantCultureIgnoreCase)
                    && !string.IsNullOrEmpty(item.CancelRequestId));
        }

        #region Return Policy.

        /// <summary>
        /// Gets return policy programs for an eBay site
        /// </summary>
        /// <param name="eBayAccount">EbayAccount</param>
        /// <param name="language">Language</param>
        /// <returns>Return policy programs</returns>
        public async Task<IPagedList<EbayPolicyInfo>> GetReturnPoliciesAsync(EbayAccount eBayAccount, Language language)
        {
            void Error(string message)
            {
                _logger.Error(message);
                _notificationService.ErrorNotification(message);
            }

            if (eBayAccount is null)
                throw new ArgumentNullException(nameof(eBayAccount));

            if (language is null)
                throw new ArgumentNullException(nameof(language));

            var ebayPolicyService = EngineContext.Current.Resolve<EbayPolicyService>();

            var programs = await ebayPolicyService.GetReturnPolicyProgramsAsync(eBayAccount, language);
            switch (programs)
            {
                case null:
                    Error($"Unable to obtain return policy programs for{WebUtility.HtmlEncode(eBayAccount.Name)}. See log for details");

                    return new PagedList<EbayPolicyInfo>(new List<EbayPolicyInfo>(), 0, int.MaxValue);

                case EbayError error:
                    var errors = new List<string>() { error.Message };
                    errors.AddRange(error.Parameters.Select(parameter => $"{parameter.Name}: {parameter.Value}"));
                    Error($"Unable to obtain return policy programs for [{WebUtility.HtmlEncode(eBayAccount.Name)}]. See log for details");

                    _logger.Error($"Unable to obtain return policy programs — {string.Join(Environment.NewLine, errors)}");

                    return new PagedList<EbayPolicyInfo>(new List<EbayPolicyInfo>(), 0, int.MaxValue);
            }

            if (!programs.ReturnPolicyPrograms.Any(program => string.Equals(program.ProgramType,
                EbayDefaults.BusinessPolicyProgram, StringComparison.InvariantCultureIgnoreCase)))
            {
                Error($"The eBay account [{WebUtility.HtmlEncode(eBayAccount.Name)}] doesn't yet support using the Business Policy feature. See log for details. Please enable Business Policies in the site preferences in the seller hub.");

                _logger.Warning($"To use Business Policies, you need to opt-in the service and set related site preferences. Please visit {EbayDefaults.SupportedMarketplaces.First(marketplace => marketplace.Id == eBayAccount.MarketplaceId).SupportUrl} for details.");

                return new PagedList<EbayPolicyInfo>(new List<EbayPolicyInfo>(), 0, int.MaxValue);

            }

            //marketplace's return policies
            var returnPolicyResponse = (await ebayPolicyService.GetReturnPoliciesAsync(eBayAccount, language)).ReturnPolicies.Select(returnPolicy => new EbayPolicyInfo
            {
                Description = string.IsNullOrEmpty(returnPolicy.Description)
                    ? $"Refund in {(string.IsNullOrEmpty(returnPolicy.RefundMode) ? "{Not Specified}" : returnPolicy.RefundMode)} within {returnPolicy.ReturnsWithinOption.Name}, buyer pays for {(returnPolicy.ShippingCostPaidByOption.Name == "FREE" ? "Return Shipping" : returnPolicy.ShippingCostPaidByOption.Name)}"
                    : returnPolicy.Description.Trim(),
                PolicyId = returnPolicy.ReturnPolicyId,
                PolicyName = returnPolicy.Name
            });

            var data = returnPolicyResponse.ToPagedList(0, int.MaxValue);

            return data;
        }

        #endregion

        #region Offers.
        /// <summary>
        /// Updates the eBay offers
        /// </summary>
        /// <param name="eBayListings">Selected eBay listings to update</param>
        /// <param name="eBayAccounts">eBay accounts</param>
        /// <returns>The asynchronous task whose result contains the error</returns>
        public async Task<string> UpdatePriceQuantitiesAsync(IList<EbayListing> eBayListings, IList<EbayAccount> eBayAccounts)
        {
            if (eBayListings is null)
                throw new ArgumentNullException(nameof(eBayListings));

            //eBay listings grouped by accounts
            var parentDictionary = eBayListings.ToLookup(listing =>
            {
                eBayAccounts.TryFirst(account => account.Id == listing.AccountId, out var eBayAccount);

                return eBayAccount;
            }, eBayListing => eBayListing).ToDictionary(eBayListings => eBayListings.Key, eBayListings => eBayListings.ToList());

            foreach (var (eBayAccount, listings) in parentDictionary)
            {
                //update the selected listings
                var result = await UpdatePriceQuantitiesAsync(listings, eBayAccount);

                if (result is not null && result.Any(item => item.StatusCode != 200))
                    return $"{WebUtility.HtmlEncode(eBayAccount.Name)} — {(result.SelectMany(item => item.Warnings ?? new List<EbayError>()).First() as EbayError)?.Message}";
            }

            return null;
        }
        #endregion

        #region Product aspects.

        /// <summary>
        /// Returns product aspects based on eBay category identifier
        /// </summary>
        /// <param name="eBayAccount">eBay account</param>
        /// <param name="language">Language</param>
        /// <param name="eBayListing">eBay listing</param>
        /// <returns>The asynchronous task whose result contains the collection of product aspects</returns>
        public async Task<IList<Aspect>> GetAspectsAsync(EbayAccount eBayAccount, Language language, EbayListing eBayListing)
        {
            if (eBayAccount is null)
                throw new ArgumentNullException(nameof(eBayAccount));

            if (language is null)
                throw new ArgumentNullException(nameof(language));

            IList<Aspect> productAspects = null;

            //try to get aspects by entered category id to validate it
            if (!string.IsNullOrEmpty(eBayListing.CategoryId))
                productAspects = await _eBayMetadataService.GetProductAspectsAsync(eBayAccount, language, eBayListing.CategoryId);

            //try to get suggestions
            if (productAspects is null)
            {
                var suggestedCategories = await _eBayTaxonomyService.GetCategorySuggestionsAsync(eBayAccount, language, await _productService.GetProductByIdAsync(eBayListing.ProductId));
                var suggestedCategoryId = suggestedCategories?.CategorySuggestions.FirstOrDefault()?.Category?.CategoryId;
                if (!string.IsNullOrEmpty(suggestedCategoryId))
                    productAspects = await _eBayMetadataService.GetProductAspectsAsync(eBayAccount, language, suggestedCategoryId);
            }

            if (productAspects is null)
                return new List<Aspect>();

            return productAspects.Where(aspect => (aspect.AspectConstraint?.AspectRequired ?? false) && !string.IsNullOrWhiteSpace(aspect.LocalizedAspectName)).ToList();
        }

        #endregion
    }
}
