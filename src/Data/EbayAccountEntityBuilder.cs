/*
 * Declares the type, maximum length and nullability of each EbayAccount column set up when the
 * entity's table is created.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Data.Mapping.Builders;
namespace MelveVo.Plugin.Marketplace.Ebay.Data;
public class EbayAccountEntityBuilder : NopEntityBuilder<EbayAccount>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Name is the only column here that must have a value; every other column listed accepts
        // null, so a row can exist before its credentials, policies or location are set.
        table.WithColumn("Name")
                .AsString(400).NotNullable()
            .WithColumn("ClientId")
            .AsString(100).Nullable()
            .WithColumn("ClientSecret")
            .AsString(200).Nullable()
            .WithColumn("EbayUserId")
            .AsString(50).Nullable()
            .WithColumn("EbayUsername")
            .AsString(100).Nullable()
            .WithColumn("MarketplaceId")
            .AsString(20).Nullable()
            .WithColumn("DefaultCategoryId")
            .AsString(400).Nullable()
            .WithColumn("PaymentPolicyId")
            .AsString(180).Nullable()
            .WithColumn("ReturnPolicyId")
            .AsString(64).Nullable()
            .WithColumn("FulfillmentPolicyId")
            .AsString(64).Nullable()
            .WithColumn("LocationCity")
            .AsString(50).Nullable()
            .WithColumn("LocationCountryCode")
            .AsString(50).Nullable();
    }
}
