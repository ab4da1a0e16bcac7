/*
 * Helpers for the order import: they find or create the buyer's customer, build an address from
 * eBay's contact data, resolve a line item to a product and attribute combination, create
 * placeholder products, save the eBay order record and sum line-item taxes.
 * FindOrderItemProductAsync tries a fixed chain of lookups and uses the account's unknown-product
 * setting only after all of them fail. SaveOrderRecordAsync is the single place where a record is
 * inserted or fully rewritten from an eBay order.
 */
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

public partial class EbayManager
{
    #region Utilities

    /// <summary>
    /// email must not be null, since it is trimmed first. A found customer is returned, and
    /// restored if deleted, only when it passes the eBay-customer check; otherwise a NopException
    /// stops the import. A new customer gets a random password, the registered role, and the eBay
    /// role in place of the guest role.
    /// </summary>
    protected virtual async Task<Customer> GetOrCreateCustomerAsync(string email, int storeId)
    {
        email = email.Trim();
        var customer = await _customerService.GetCustomerByEmailAsync(email);
        if (customer != null)
        {
            if (!await IsEbayCustomerAsync(customer))
            {
                throw new NopException($"eBay buyer email {email} matches local customer {customer.Id} " +
                                       "without the eBay role. Marketplace order import will not modify it.");
            }

            if (customer.Deleted)
            {
                customer.Deleted = false;
                await _customerService.UpdateCustomerAsync(customer);
            }

            return customer;
        }

        var now = DateTime.UtcNow;
        customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = email,
            Username = email,
            VendorId = 0,
            AdminComment = "Created by the eBay marketplace integration",
            IsTaxExempt = false,
            Active = true,
            CreatedOnUtc = now,
            LastActivityDateUtc = now,
            RegisteredInStoreId = storeId
        };
        // The customer is inserted first, so that its Id exists for the password row and the role
        // mappings below.
        await _customerService.InsertCustomerAsync(customer);

        // A random 12-digit code is stored in the configured password format; the buyer is not
        // sent this value by the code shown here.
        var randomPassword = CommonHelper.GenerateRandomDigitCode(12);
        var customerPassword = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = now
        };
        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                customerPassword.Password = randomPassword;
                break;
            case PasswordFormat.Encrypted:
                customerPassword.Password = _encryptionService.EncryptText(randomPassword);
                break;
            case PasswordFormat.Hashed:
                // For hashed storage, a new 5-character salt is saved beside the hash, and the
                // hash is built with the configured hashing format.
                var saltKey = _encryptionService.CreateSaltKey(5);
                customerPassword.PasswordSalt = saltKey;
                customerPassword.Password = _encryptionService.CreatePasswordHash(
                    randomPassword, saltKey, _customerSettings.HashedPasswordFormat);
                break;
        }
        await _customerService.InsertCustomerPasswordAsync(customerPassword);

        // When the registered role is missing, this throws after the customer and password rows
        // have already been inserted.
        var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName)
                             ?? throw new NopException("The registered customer role could not be found.");
        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = registeredRole.Id
        });

        // Guest membership is removed only if the customer holds it among its roles, hidden ones
        // excluded.
        var guestRole = (await _customerService.GetCustomerRolesAsync(customer, showHidden: false))
            .FirstOrDefault(role => role.SystemName == NopCustomerDefaults.GuestsRoleName);
        if (guestRole != null)
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guestRole);

        // The eBay role is created as a system role on first use, and every customer created here
        // is mapped to it.
        var ebayRole = await _customerService.GetCustomerRoleBySystemNameAsync(EbayDefaults.CustomerRoleSystemName);
        if (ebayRole == null)
        {
            ebayRole = new CustomerRole
            {
                Name = EbayDefaults.CustomerRoleName,
                Active = true,
                IsSystemRole = true,
                SystemName = EbayDefaults.CustomerRoleSystemName
            };
            await _customerService.InsertCustomerRoleAsync(ebayRole);
        }

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = ebayRole.Id
        });

        return customer;
    }

    /// <summary>
    /// Builds an unsaved Address. The country comes from the contact, or from the marketplace when
    /// the contact gives none; an unknown code leaves CountryId null.
    /// </summary>
    protected virtual async Task<Address> PrepareAddressAsync(ExtendedContact contact, string email, EbayMarketplaceInfo marketplace)
    {
        var contactAddress = contact?.ContactAddress;
        var countryCode = string.IsNullOrWhiteSpace(contactAddress?.CountryCode)
            ? marketplace.CountryCode
            : contactAddress.CountryCode.Trim();
        var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(countryCode);

        StateProvince state = null;
        // The state is matched by abbreviation first, then by name, without regard to case, among
        // all the country's states including hidden ones. When neither matches, StateProvinceId
        // stays null.
        if (!string.IsNullOrWhiteSpace(contactAddress?.StateOrProvince))
        {
            var stateOrProvince = contactAddress.StateOrProvince.Trim();
            state = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(stateOrProvince, country?.Id);
            if (state == null && country != null)
            {
                state = (await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id, 0, showHidden: true))
                    .FirstOrDefault(state => state.Name.Equals(stateOrProvince, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        // Only a name of exactly two words is split. "Jo  Smith" gives "Jo" and "Smith", because
        // empty entries are dropped, while "Anna Maria Lopez" stays whole as the first name with
        // an empty last name.
        var fullName = contact?.FullName?.Trim() ?? string.Empty;
        var firstName = fullName;
        var lastName = string.Empty;
        var nameParts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (nameParts.Length == 2)
        {
            firstName = nameParts[0];
            lastName = nameParts[1];
        }

        var addressLine1 = contactAddress?.AddressLine1?.Trim();
        var addressLine2 = contactAddress?.AddressLine2?.Trim() ?? string.Empty;
        if (!_addressSettings.StreetAddress2Enabled)
        {
            addressLine1 = $"{addressLine1} {addressLine2}".Trim();
            addressLine2 = string.Empty;
        }

        // Only the names are cut to 400 characters; the other contact fields are copied as eBay
        // sent them.
        return new Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(firstName, 400),
            LastName = CommonHelper.EnsureMaximumLength(lastName, 400),
            Email = email,
            Company = contact?.CompanyName,
            CountryId = country?.Id,
            StateProvinceId = state?.Id,
            County = contactAddress?.County,
            City = contactAddress?.City,
            Address1 = addressLine1,
            Address2 = addressLine2,
            ZipPostalCode = contactAddress?.PostalCode,
            PhoneNumber = contact?.PrimaryPhone?.Number,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns the first combination whose attribute list has the same count as aspects and whose
    /// every attribute has an aspect with an equal trimmed name and value, compared without regard
    /// to case. Null or empty aspects give null.
    /// </summary>
    protected virtual async Task<ProductAttributeCombination> FindCombinationByAspectsAsync(Product product, IList<NameValuePair> aspects)
    {
        if (aspects?.Any() != true)
            return null;

        foreach (var combination in await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
        {
            var attributes = await _listingBuilder.GetCombinationAttributesAsync(combination);
            if (attributes.Count != aspects.Count)
                continue;

            if (attributes.All(attribute => aspects.Any(aspect =>
                    string.Equals(aspect.Name?.Trim(), attribute.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(aspect.Value?.Trim(), attribute.Value, StringComparison.InvariantCultureIgnoreCase))))
            {
                return combination;
            }
        }

        return null;
    }

    /// <summary>
    /// The lookups run in a fixed order: a listing by SKU, a listing by eBay listing id, a product
    /// by SKU, then an earlier placeholder. Only when all of these fail does the account's
    /// unknown-product setting decide the result.
    /// </summary>
    protected virtual async Task<(Product product, ProductAttributeCombination combination, string productNotConfiguredMessage)> FindOrderItemProductAsync(EbayAccount account, LineItem lineItem)
    {
        var sku = lineItem.Sku?.Trim() ?? string.Empty;
        var listingId = lineItem.LegacyItemId?.Trim() ?? string.Empty;

        // An empty SKU or listing id is still looked up; a missing listing simply yields no
        // product.
        var listing = await _listingService.GetListingBySkuAsync(account.Id, sku);
        var listingResult = await ValidateListingProductAsync(listing);
        if (listingResult.product != null)
            return listingResult;

        listing = await _listingService.GetListingByEbayListingIdAsync(account.Id, listingId);
        listingResult = await ValidateListingProductAsync(listing);
        if (listingResult.product != null)
            return listingResult;

        var (product, combination) = await FindProductBySkuAsync(account, sku);
        if (product != null)
            return (product, combination, null);

        // Placeholders are keyed by SKU, or by listing id when the SKU is empty. For example,
        // listing "123" without a SKU gives "created:123", so repeat orders reuse the same
        // product.
        var createdSku = "created:" + (string.IsNullOrEmpty(sku) ? listingId : sku);
        var createdProduct = await _productService.GetProductBySkuAsync(createdSku);
        if (IsValidProduct(createdProduct))
            return (createdProduct, null, null);

        // A missing or non-positive quantity counts as 1; it is used only to derive the unit
        // price.
        var quantity = lineItem.Quantity is > 0 ? lineItem.Quantity.Value : 1;
        switch (account.UnknownProductBehaviour)
        {
            case UnknownProductBehaviour.SkipOrder:
                return (null, null, null);
            // A single shared virtual product serves all unknown items. It is created unpublished
            // at price 0 when it isn't found or isn't valid.
            case UnknownProductBehaviour.UseOneVirtualProduct:
                var virtualProduct = await _productService.GetProductBySkuAsync(EbayDefaults.VirtualProductSku);
                if (IsValidProduct(virtualProduct))
                    return (virtualProduct, null, null);

                virtualProduct = CreateUnpublishedProduct(EbayDefaults.VirtualProductSku, EbayDefaults.VirtualProductName, 0);
                await _productService.InsertProductAsync(virtualProduct);
                return (virtualProduct, null, null);
            // Any other setting creates one placeholder per unknown item, priced at line cost
            // divided by quantity and rounded to 2 places; 25.00 for 3 units gives 8.33.
            default:
                var name = string.IsNullOrWhiteSpace(lineItem.Title)
                    ? $"eBay item {listingId}".Trim()
                    : lineItem.Title.Trim();
                var unknownProduct = CreateUnpublishedProduct(createdSku, name, Math.Round(ParseAmount(lineItem.LineItemCost) / quantity, 2));
                await _productService.InsertProductAsync(unknownProduct);
                await _logService.LogAsync(account, EbayLogType.OrderImport, EbayLogLevel.Information,
                    $"Created an unpublished eBay placeholder product. SKU: {sku}; listing: {listingId}; name: {name}.",
                    productId: unknownProduct.Id, sku: sku);
                return (unknownProduct, null, null);
        }
    }

    /// <summary>
    /// Gets the product and the attribute combination of a listing row, when they can still be ordered
    /// </summary>
    /// <param name="listing">The listing row; may be null</param>
    protected virtual async Task<(Product product, ProductAttributeCombination combination, string productNotConfiguredMessage)> ValidateListingProductAsync(EbayListing listing)
    {
        // A listing whose SKU begins with the skipped prefix (compared by exact case) counts as no
        // match, so the lookup chain continues.
        if (listing is null || listing.Sku.StartsWith(EbayDefaults.SkippedSkuPrefix, StringComparison.InvariantCulture))
            return (null, null, null);

        var product = await _productService.GetProductByIdAsync(listing.ProductId);
        if (!IsValidProduct(product))
            return (null, null, null);

        // A listing that names a combination matches only when that combination exists and belongs
        // to the same product; a missing combination fails the check because its ProductId is
        // null.
        var combination = listing.CombinationId > 0
            ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(listing.CombinationId)
            : null;
        if (listing.CombinationId > 0 && combination?.ProductId != product.Id)
            return (null, null, null);

        return (product, combination, null);
    }

    /// <summary>
    /// Builds, without saving, an unpublished simple product with no stock tracking, shipping
    /// enabled, and an order quantity range of 1 to 10000.
    /// </summary>
    protected static Product CreateUnpublishedProduct(string sku, string name, decimal price)
    {
        var now = DateTime.UtcNow;
        return new Product
        {
            ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true,
            Sku = CommonHelper.EnsureMaximumLength(sku, 400),
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            Published = false,
            Price = price,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            LowStockActivity = LowStockActivity.Nothing,
            ManageInventoryMethod = ManageInventoryMethod.DontManageStock,
            IsShipEnabled = true,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
    }

    /// <summary>
    /// Inserts a new record when record is null and otherwise overwrites all status fields of the
    /// given one. Null parsed dates and a null error are written as null, which clears older
    /// values.
    /// </summary>
    protected virtual async Task<EbayOrder> SaveOrderRecordAsync(EbayAccount account,
        EbayOrder record,
        FulfillmentOrder ebayOrder,
        EbayOrderImportStatus importStatus,
        int orderId,
        EbayTrackingStatus trackingStatus,
        string error = null)
    {
        var now = DateTime.UtcNow;
        var isNewRecord = record == null;
        // The trimmed eBay id must match the trimmed ids that the run loop uses for lookups;
        // callers reject a blank OrderId before this point.
        record ??= new EbayOrder
        {
            AccountId = account.Id,
            EbayOrderId = ebayOrder.OrderId.Trim(),
            CreatedOnUtc = now
        };

        record.StoreId = account.StoreId;
        record.OrderId = orderId;
        // Once personal data has been deleted, the buyer name is not written back by a later sync.
        if (!record.PiiDeletedOnUtc.HasValue)
            record.BuyerUsername = CommonHelper.EnsureMaximumLength(ebayOrder.Buyer?.Username, 100);
        record.PaymentStatus = CommonHelper.EnsureMaximumLength(ebayOrder.OrderPaymentStatus, 30);
        record.FulfillmentStatus = CommonHelper.EnsureMaximumLength(ebayOrder.OrderFulfillmentStatus, 30);
        record.CancelState = CommonHelper.EnsureMaximumLength(ebayOrder.CancelStatus?.CancelState, 30);
        record.FulfilledByEbay = IsFulfilledByEbay(ebayOrder);
        record.CreationDateUtc = ParseDate(ebayOrder.CreationDate);
        record.LastModifiedDateUtc = ParseDate(ebayOrder.LastModifiedDate);
        record.ImportStatus = importStatus;
        record.TrackingStatus = trackingStatus;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.UpdatedOnUtc = now;

        if (isNewRecord)
            await _ebayOrderService.InsertAsync(record);
        else
            await _ebayOrderService.UpdateAsync(record);

        return record;
    }

    /// <summary>
    /// Uses the line's own taxes when there are any, otherwise eBay's collect-and-remit taxes,
    /// otherwise zero. For example, no Taxes and remit amounts 1.20 and 0.30 give 1.50, while any
    /// Taxes entry makes the remit amounts ignored.
    /// </summary>
    protected static decimal GetLineItemTax(LineItem lineItem)
    {
        return lineItem.Taxes?.Any() == true
            ? lineItem.Taxes.Sum(tax => ParseAmount(tax.Amount))
            : lineItem.EbayCollectAndRemitTaxes?.Sum(tax => ParseAmount(tax.Amount)) ?? decimal.Zero;
    }

    #endregion
}
