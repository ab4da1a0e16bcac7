/*
 * Sets column types for the EbayListing table when it is created. The product id, status id and
 * SKU are required columns, while the eBay listing id, last price, last quantity, status texts and
 * last error may be null.
 */
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using FluentMigrator.Builders.Create.Table;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

public class EbayListingEntityBuilder : NopEntityBuilder<EbayListing>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // LastPrice keeps 18 digits with four after the point, so a value like 12.3456 is stored
        // exactly; the SKU is required and capped at 64 characters, and LastError at 4000.
        table
            .WithColumn(nameof(EbayListing.ProductId)).AsInt32().NotNullable()
            .WithColumn(nameof(EbayListing.ListingId)).AsString(50).Nullable()
            .WithColumn(nameof(EbayListing.LastPrice)).AsDecimal(18, 4).Nullable()
            .WithColumn(nameof(EbayListing.LastQuantity)).AsInt32().Nullable()
            .WithColumn(nameof(EbayListing.StatusId)).AsInt32().NotNullable()
            .WithColumn(nameof(EbayListing.ListingStatus)).AsString(20).Nullable()
            .WithColumn(nameof(EbayListing.OfferStatus)).AsString(20).Nullable()
            .WithColumn(nameof(EbayListing.Sku)).AsString(64).NotNullable()
            .WithColumn(nameof(EbayListing.LastError)).AsString(4000).Nullable();
    }
}
