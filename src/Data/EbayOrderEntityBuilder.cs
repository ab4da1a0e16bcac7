/*
 * Sets column types for the EbayOrder table: OrderId is a required integer, while the eBay order
 * id, the fulfillment, payment and cancel state texts, the cancel request id and the last error
 * are nullable strings with fixed maximum lengths.
 */
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using FluentMigrator.Builders.Create.Table;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

public class EbayOrderEntityBuilder : NopEntityBuilder<EbayOrder>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Only OrderId is NOT NULL, so a row may be inserted with every eBay-side text column left
        // empty; LastError is capped at 4000 characters.
        table
            .WithColumn(nameof(EbayOrder.OrderId)).AsInt32().NotNullable()
            .WithColumn(nameof(EbayOrder.EbayOrderId)).AsString(100).Nullable()
            .WithColumn(nameof(EbayOrder.FulfillmentStatus)).AsString(30).Nullable()
            .WithColumn(nameof(EbayOrder.CancelState)).AsString(30).Nullable()
            .WithColumn(nameof(EbayOrder.PaymentStatus)).AsString(30).Nullable()
            .WithColumn(nameof(EbayOrder.CancelRequestId)).AsString(50).Nullable()
            .WithColumn(nameof(EbayOrder.CancellationStatus)).AsString(20).Nullable()
            .WithColumn(nameof(EbayOrder.LastError)).AsString(4000).Nullable();
    }
}
