/*
 * Validates the admin form model for an eBay account using FluentValidation rules that are all
 * registered in the constructor. Each rule checks one model property and attaches a localized
 * error message fetched from the localization service. Optional fields are guarded with When, so
 * they are checked only when filled in. Some fields become required only when a related switch on
 * the model is on. Marketplace, condition and cancellation reason values are checked against
 * lookups held by EbayDefaults.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Validators;

/// <summary>
/// Represents an eBay account validator
/// </summary>
public class AccountValidator : BaseNopValidator<AccountModel>
{
    #region Ctor

    public AccountValidator(ILocalizationService localizationService)
    {
        RuleFor(model => model.Name)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.Name));

        // Passes only when EbayDefaults.GetMarketplace returns a non-null result for the entered
        // id.
        RuleFor(model => model.MarketplaceId)
            .Must(marketplaceId => EbayDefaults.GetMarketplace(marketplaceId) is not null)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.MarketplaceId));

        RuleFor(model => model.StoreId).GreaterThan(0).WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.StoreId));

        RuleFor(model => model.ClientId)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.ClientId));

        // The secret is required only while HasClientSecret is false, so a blank secret is
        // accepted whenever the model reports one already present.
        RuleFor(model => model.ClientSecret)
            .NotEmpty()
            .When(model => !model.HasClientSecret)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.ClientSecret));

        // Blank is allowed; otherwise the value must be two lowercase letters, a hyphen and two
        // uppercase letters, so "en-US" passes and "en-us" fails.
        RuleFor(model => model.ContentLanguage)
            .Matches("^[a-z]{2}-[A-Z]{2}$")
            .When(model => !string.IsNullOrWhiteSpace(model.ContentLanguage))
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.ContentLanguage));

        RuleFor(model => model.SkuPrefix)
            .MaximumLength(20)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.SkuPrefix));

        // Optional; when filled in, it must contain digits only, so "12345" passes and "123-4"
        // fails.
        RuleFor(model => model.DefaultCategoryId)
            .Matches("^\\d+$")
            .When(model => !string.IsNullOrWhiteSpace(model.DefaultCategoryId))
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.DefaultCategory));

        // A null or blank condition passes; otherwise the value is trimmed before the lookup, so
        // surrounding spaces do not cause a failure.
        RuleFor(model => model.Condition)
            .Must(condition => string.IsNullOrWhiteSpace(condition) || EbayDefaults.Conditions.Contains(condition.Trim()))
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.Condition));

        // Both checks apply: the key must be non-empty and at most 36 characters, and each check
        // reports the same localized message.
        RuleFor(model => model.MerchantLocationKey)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.MerchantLocationKey))
            .MaximumLength(36)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.MerchantLocationKey));

        RuleFor(model => model.LocationCountryCode)
            .Matches("^[A-Z]{2}$")
            .When(model => !string.IsNullOrWhiteSpace(model.LocationCountryCode))
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.LocationCountryCode));

        // A null percentage means none is set and skips the check; otherwise the value must lie
        // from 0 to 100 inclusive.
        RuleFor(model => model.VatPercentage)
            .InclusiveBetween(0m, 100m)
            .When(model => model.VatPercentage.HasValue)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.VatPercentage));

        RuleFor(model => model.PriceMarkupAmount)
            .GreaterThanOrEqualTo(0m)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.PriceMarkupAmount));

        // Negative markups are allowed down to -90, so -90 and 1000 pass while -91 and 1000.01
        // fail.
        RuleFor(model => model.PriceMarkupPercent)
            .InclusiveBetween(-90m, 1000m)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.PriceMarkupPercent));

        RuleFor(model => model.QuantityReserve)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.QuantityReserve));

        RuleFor(model => model.MaxQuantity)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.MaxQuantity));

        RuleFor(model => model.DefaultQuantity)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.DefaultQuantity));

        // By default the When below applies to both the NotEmpty and the email format check. The
        // address is therefore required when ImportOrders is on; otherwise it is checked only if
        // one was entered.
        RuleFor(model => model.VirtualCustomerEmail)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.VirtualCustomerEmail))
            .IsEmailAddress()
            .When(model => model.ImportOrders || !string.IsNullOrWhiteSpace(model.VirtualCustomerEmail))
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.VirtualCustomerEmail));

        // When CancelOnEbay is on, the trimmed reason must be one of
        // EbayDefaults.CancellationReasons.
        RuleFor(model => model.CancellationReason)
            .Must(reason => EbayDefaults.CancellationReasons.Contains(reason?.Trim()))
            .When(model => model.CancelOnEbay)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.CancellationReason));

        // A carrier code is required only when tracking upload is enabled.
        RuleFor(model => model.DefaultCarrierCode)
            .NotEmpty()
            .When(model => model.UploadTracking)
            .WithMessageAwait(localizationService.GetResourceAsync(EbayResources.Fields.DefaultCarrierCode));
    }

    #endregion
}
