/*
 * Sets the database column types used when the EbayCategoryMap table is created, in place of the
 * column types nopCommerce's conventions would otherwise give these two properties.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Marketplace.Ebay.Domain;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

public class EbayCategoryMapEntityBuilder : NopEntityBuilder<EbayCategoryMap>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // The category id is required and capped at 20 characters; the name may be null and holds
        // up to 400.
        table
            .WithColumn(nameof(EbayCategoryMap.EbayCategoryId)).AsString(20).NotNullable()
            .WithColumn(nameof(EbayCategoryMap.EbayCategoryName)).AsString(400).Nullable();
    }
}
