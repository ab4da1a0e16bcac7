using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System.Globalization;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Represents an eBay manager implementation
/// </summary>
public partial class EbayManager
{
    #region Methods

    /// <summary>
    /// Checks whether the fulfillment matches the specified tracking number or the specified set of line items
    /// </summary>
    /// <param name="fulfillment">Shipping fulfillment</param>
    /// <param name="trackingNumber">Tracking number</param>
    /// <param name="lineItemIds">Line item identifiers</param>
    /// <returns>True if the fulfillment matches; otherwise false</returns>
    private static bool IsMatchingFulfillment(ShippingFulfillment fulfillment, string trackingNumber, HashSet<string> lineItemIds)
    {
        if (!string.IsNullOrEmpty(trackingNumber) &&
            string.Equals(fulfillment.ShipmentTrackingNumber?.Trim(), trackingNumber, StringComparison.InvariantCultureIgnoreCase))
            return true;

        if (fulfillment.LineItems?.Any() ?? false)
        {
            return fulfillment.LineItems
                .Select(item => item.LineItemId)
                .ToHashSet(StringComparer.InvariantCultureIgnoreCase)
                .SetEquals(lineItemIds);
        }

        return false;
    }

    /// <summary>
    /// Searches for a product by the account's product key: GTIN, manufacturer's part number, product ID or SKU
    /// </summary>
    /// <param name="account">Account that defines which product key is used</param>
    /// <param name="value">The product key value to search for</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    /// <remarks>
    /// A product can have one or more combinations (attributes) with its own set of GTIN and manufacturer's part number
    /// To find the right product, the main product data must first be checked, and if the result is inconclusive, then we check the attribute combinations
    /// </remarks>
    private async Task<(Product Product, ProductAttributeCombination ProductAttributeCombination)> FindProductAndAttributeCombinationAsync(EbayAccount account, string value)
    {
        Product product = null;
        ProductAttributeCombination productAttributeCombination = null;

        switch (account.ProductKey)
        {
            case ProductKey.Gtin:
                product = await _productRepository.Table
                    .Where(product => !product.Deleted && product.Gtin == value)
                    .OrderBy(product => product.Id)
                    .FirstOrDefaultAsync();

                if (!IsValidProduct(product))
                {
                    productAttributeCombination = await _productAttributeCombinationRepository.Table
                        .Where(combination => combination.Gtin == value)
                        .OrderBy(combination => combination.Id)
                        .FirstOrDefaultAsync();
                }

                break;
            case ProductKey.ManufacturerPartNumber:
                product = await _productRepository.Table
                    .Where(product => !product.Deleted && product.ManufacturerPartNumber == value)
                    .OrderBy(product => product.Id)
                    .FirstOrDefaultAsync();

                if (!IsValidProduct(product))
                {
                    productAttributeCombination = await _productAttributeCombinationRepository.Table
                        .Where(combination => combination.ManufacturerPartNumber == value)
                        .OrderBy(combination => combination.Id)
                        .FirstOrDefaultAsync();
                }

                break;
            case ProductKey.Id:
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var productId))
                    product = await _productService.GetProductByIdAsync(productId);

                break;
            default:
                product = await _productService.GetProductBySkuAsync(value);
                if (!IsValidProduct(product))
                {
                    productAttributeCombination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(value);
                }

                break;
        }

        if (IsValidProduct(product))
            return (product, null);

        if (productAttributeCombination != null)
        {
            var productByAttributeCombination = await _productService.GetProductByIdAsync(productAttributeCombination.ProductId);
            if (IsValidProduct(productByAttributeCombination))
                return (productByAttributeCombination, productAttributeCombination);
        }

        return (null, null);
    }

    #endregion
}
