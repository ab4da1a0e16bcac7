using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.Ebay.Models;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

public class EbayOrderEntityBuilder : NopEntityBuilder<EbayOrder>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(EbayOrder.OrderId)).AsString(50).NotNullable()
            .WithColumn(nameof(EbayOrder.EbayOrderId)).AsString(100).Nullable()
            .WithColumn(nameof(EbayOrder.OrderStatus)).AsString(30).Nullable()
            .WithColumn(nameof(EbayOrder.CancelStatus)).AsString(30).Nullable()
            .WithColumn(nameof(EbayOrder.PaymentStatus)).AsString(30).Nullable()
            .WithColumn(nameof(EbayOrder.ShipmentTrackingNumber)).AsString(50).Nullable()
            .WithColumn(nameof(EbayOrder.ShippingCarrierUsed)).AsString(20).Nullable()
            .WithColumn(nameof(EbayOrder.StatusMessage)).AsString(4000).Nullable();
    }
}
