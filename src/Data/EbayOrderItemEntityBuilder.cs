/*
 * Sets column types for the EbayOrderItem table: OrderItemId and EbayOrderId are required
 * integers, while LineItemId, ListingId and FulfillmentStatus are optional strings.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Marketplace.Ebay.Domain;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

public class EbayOrderItemEntityBuilder : NopEntityBuilder<EbayOrderItem>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // EbayOrderId here is an integer, unlike the 100-character string EbayOrder.EbayOrderId
        // column, and ListingId uses the same 50-character limit as EbayListing.ListingId.
        table
            .WithColumn(nameof(EbayOrderItem.OrderItemId)).AsInt32().NotNullable()
            .WithColumn(nameof(EbayOrderItem.LineItemId)).AsString(50).Nullable()
            .WithColumn(nameof(EbayOrderItem.EbayOrderId)).AsInt32().NotNullable()
            .WithColumn(nameof(EbayOrderItem.ListingId)).AsString(50).Nullable()
            .WithColumn(nameof(EbayOrderItem.FulfillmentStatus)).AsString(30).Nullable();
    }
}
