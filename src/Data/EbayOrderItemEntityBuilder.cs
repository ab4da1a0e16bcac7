using FluentMigrator.Builders.Create.Table;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Marketplace.Ebay.Domain;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

public class EbayOrderItemEntityBuilder : NopEntityBuilder<EbayOrderItem>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(EbayOrderItem.OrderItemId)).AsString(50).NotNullable()
            .WithColumn(nameof(EbayOrderItem.EbayOrderLineItemId)).AsString(50).Nullable()
            .WithColumn(nameof(EbayOrderItem.EbayOrderId)).AsString(50).Nullable()
            .WithColumn(nameof(EbayOrderItem.EbayItemId)).AsString(50).Nullable()
            .WithColumn(nameof(EbayOrderItem.EbayTransactionId)).AsString(30).Nullable();
    }
}
