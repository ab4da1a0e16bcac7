/*
 * Adds a nullable DescriptionTemplate string column to EbayAccount, skipping the change when the
 * column already exists.
 */
using FluentMigrator;
using Nop.Data.Migrations;
namespace MelveVo.Plugin.Marketplace.Ebay.Data;
[NopMigration("2026/11/12 14:52:37:7351926", "MelveVo.EbayMarketplace account DescriptionTemplate")]
public class DescriptionTemplateMigration : Migration
{
    public override void Up()
    {
        if (!Schema.Table("EbayAccount").Column("DescriptionTemplate").Exists())
        {
            // AsString(int.MaxValue) asks for maximum-length text instead of a fixed width, and
            // Nullable leaves existing rows without a value.
            Alter.Table("EbayAccount").AddColumn("DescriptionTemplate")
                .AsString(int.MaxValue).Nullable();
        }
    }

    public override void Down()
    {
    }
}
