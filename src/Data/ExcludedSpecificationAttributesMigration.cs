/*
 * Migration that adds a nullable ExcludedSpecificationAttributeIds text column to the EbayAccount
 * table when that column is missing.
 */
using FluentMigrator;
using Nop.Data.Migrations;
using MelveVo.Plugin.Marketplace.Ebay.Domain;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

[NopMigration("2026/12/11 10:47:23:6184297", "MelveVo.EbayMarketplace account ExcludedSpecificationAttributeIds", MigrationProcessType.NoMatter)]
public class ExcludedSpecificationAttributesMigration : Migration
{
    public override void Up()
    {
        // Checking for the column first lets Up run on a database that already has it without
        // failing.
        if (!Schema.Table(nameof(EbayAccount)).Column(nameof(EbayAccount.ExcludedSpecificationAttributeIds)).Exists())
        {
            // AsString(int.MaxValue) asks for the largest string length the provider supports, so
            // the value is not cut at a fixed size.
            Alter.Table(nameof(EbayAccount))
                .AddColumn(nameof(EbayAccount.ExcludedSpecificationAttributeIds))
                .AsString(int.MaxValue)
                .Nullable();
        }
    }

    public override void Down()
    {
        
    }
}
