/*
 * Declares the EbayLog table's Message column as optional text of at most 4000 characters, leaving
 * any other EbayLog properties to nopCommerce's default column mapping.
 */
using Microsoft.AspNetCore.Http;
using Nop.Core.Infrastructure;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using FluentMigrator.Builders.Create.Table;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

public class EbayLogEntityBuilder : NopEntityBuilder<EbayLog>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(EbayLog.Message)).AsString(4000).Nullable();
    }
}
