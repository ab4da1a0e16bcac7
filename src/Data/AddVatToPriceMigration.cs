/*
 * Adds a non-nullable boolean AddVatToPrice column to the EbayAccount table, with a default of
 * false so that existing rows get a value.
 */
using FluentMigrator;
using Nop.Data.Migrations;
namespace MelveVo.Plugin.Marketplace.Ebay.Data;
[NopMigration("2026/10/31 14:27:53:6182947", "MelveVo.EbayMarketplace account AddVatToPrice")]
public class AddVatToPriceMigration : Migration
{
    public override void Up()
    {
        // The existence check lets Up run again without failing when the column is already
        // present.
        if (!Schema.Table("EbayAccount").Column("AddVatToPrice").Exists())
        {
            Alter.Table("EbayAccount").AddColumn("AddVatToPrice").AsBoolean()
                .NotNullable().WithDefaultValue(false);
        }
    }

    public override void Down()
    {
    }
}
