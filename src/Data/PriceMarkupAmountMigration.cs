/*
 * Migration that adds a required PriceMarkupAmount decimal column to the EbayAccount table if it
 * is not already there.
 */
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;
using Nop.Data.Migrations;
using MelveVo.Plugin.Marketplace.Ebay.Domain;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

[NopMigration("2026/11/15 11:38:46:2957381", "MelveVo.EbayMarketplace account PriceMarkupAmount", MigrationProcessType.NoMatter)]
public class PriceMarkupAmountMigration : Migration
{
    public override void Up()
    {
        // The existence check keeps Up from failing when the column is already present.
        if (!Schema.Table(nameof(EbayAccount)).Column(nameof(EbayAccount.PriceMarkupAmount)).Exists())
        {
            // Because the column is NOT NULL, existing account rows get the default 0 when it is
            // added; values hold 18 digits with four after the point.
            Alter.Table(nameof(EbayAccount))
                .AddColumn(nameof(EbayAccount.PriceMarkupAmount))
                .AsDecimal(18, 4).NotNullable().WithDefaultValue(0);
        }
    }

    public override void Down()
    {

    }
}
