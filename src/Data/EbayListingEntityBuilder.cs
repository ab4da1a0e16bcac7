using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using FluentMigrator.Builders.Create.Table;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

public class EbayListingEntityBuilder : NopEntityBuilder<EbayListing>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(EbayListing.ProductId)).AsString(50).NotNullable()
            .WithColumn(nameof(EbayListing.ListingId)).AsString(50).Nullable()
            .WithColumn(nameof(EbayListing.Price)).AsString(50).Nullable()
            .WithColumn(nameof(EbayListing.Quantity)).AsString(50).Nullable()
            .WithColumn(nameof(EbayListing.Status)).AsString(20).Nullable()
            .WithColumn(nameof(EbayListing.ListingDuration)).AsString(20).Nullable()
            .WithColumn(nameof(EbayListing.ListingType)).AsString(20).Nullable()
            .WithColumn(nameof(EbayListing.StartTimeUtcDateTime)).AsString(64).Nullable()
            .WithColumn(nameof(EbayListing.TimeLeft)).AsString(4000).Nullable();
    }
}
