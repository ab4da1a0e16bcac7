/*
 * Builds the plugin's database schema and removes it again. Up creates each entity's table only
 * when its StoreId column is missing, then adds the indexes through existence-checked calls, so
 * running it against a database that already has some of these objects skips them instead of
 * failing. Down walks the same tables in reverse order of creation and drops each one that still
 * has a StoreId column. The probe column and the index names are the only markers that these
 * checks compare against.
 */
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using FluentMigrator;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Marketplace.Ebay.Data;

/// <summary>
/// Represents a database schema migration for the eBay marketplace plugin.
/// </summary>
/// <remarks>
/// This migration creates the plugin's tables (account, category map, listing, order, order item and log)
/// and their indexes in the nopCommerce database through FluentMigrator.
/// </remarks>
[NopMigration("2026/10/12 19:40:00:0000000", "MelveVo.EbayMarketplace base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    #region Constants

    /// <summary>
    /// Each table name is the entity type's own name through nameof. Up passes nameof directly, so
    /// renaming an entity class changes the table name used by both Up and Down.
    /// </summary>
    public const string AccountTableName = nameof(EbayAccount);
    public const string CategoryMapTableName = nameof(EbayCategoryMap);
    public const string ListingTableName = nameof(EbayListing);
    public const string OrderTableName = nameof(EbayOrder);
    public const string OrderItemTableName = nameof(EbayOrderItem);
    public const string LogTableName = nameof(EbayLog);

    /// <summary>
    /// These index names are what the existence checks look up, so changing one makes a rerun
    /// create a second index on the same columns instead of skipping the existing one.
    /// </summary>
    private const string CategoryMapAccountCategoryIndex = "IX_ZENDATRA_EbayMarketplace_CategoryMap_AccountId_CategoryId";
    private const string ListingAccountSkuIndex = "IX_ZENDATRA_EbayMarketplace_Listing_AccountId_Sku";
    private const string ListingAccountStatusIndex = "IX_ZENDATRA_EbayMarketplace_Listing_AccountId_StatusId";
    private const string ListingProductIndex = "IX_ZENDATRA_EbayMarketplace_Listing_ProductId";
    private const string ListingExternalIdIndex = "IX_ZENDATRA_EbayMarketplace_Listing_ListingId";
    private const string OrderEbayOrderIdIndex = "IX_ZENDATRA_EbayMarketplace_Order_EbayOrderId";
    private const string OrderOrderIdIndex = "IX_ZENDATRA_EbayMarketplace_Order_OrderId";
    private const string OrderTrackingIndex = "IX_ZENDATRA_EbayMarketplace_Order_AccountId_TrackingStatusId";
    private const string OrderItemEbayOrderIndex = "IX_ZENDATRA_EbayMarketplace_OrderItem_EbayOrderId";
    private const string OrderItemOrderItemIndex = "IX_ZENDATRA_EbayMarketplace_OrderItem_OrderItemId";
    private const string LogCreatedOnIndex = "IX_ZENDATRA_EbayMarketplace_Log_CreatedOnUtc";
    private const string LogOrderIndex = "IX_ZENDATRA_EbayMarketplace_Log_OrderId";
    private const string LogProductIndex = "IX_ZENDATRA_EbayMarketplace_Log_ProductId";

    #endregion

    #region Utils

    /// <summary>
    /// Defines an index on the provided columns unless it already exists.
    /// </summary>
    private void CreateIndexIfNotExists(string tableName, string indexName, bool unique, params string[] columnNames)
    {
        // An existing index with this name is left as it is, even if its columns or uniqueness
        // differ from the arguments.
        if (Schema.Table(tableName).Index(indexName).Exists())
            return;

        var indexBuilder = Create.Index(indexName).OnTable(tableName);

        // The key columns follow the argument order, each ascending; for the category map that is
        // AccountId first, then CategoryId.
        foreach (var columnName in columnNames)
            indexBuilder.OnColumn(columnName).Ascending();

        // Every index built here is non-clustered; the unique flag only adds the uniqueness
        // constraint on top of that.
        if (unique)
            indexBuilder.WithOptions().Unique().WithOptions().NonClustered();
        else
            indexBuilder.WithOptions().NonClustered();
    }

    #endregion

    /// <summary>
    /// Collect the DB UP migration expressions.
    /// </summary>
    public override void Up()
    {
        //account table
        if (!Schema.Table(nameof(EbayAccount)).Column(nameof(EbayAccount.StoreId)).Exists())
            _ = Create.TableFor<EbayAccount>();

        //category map table
        if (!Schema.Table(nameof(EbayCategoryMap)).Column(nameof(EbayCategoryMap.StoreId)).Exists())
            _ = Create.TableFor<EbayCategoryMap>();

        //listing table
        if (!Schema.Table(nameof(EbayListing)).Column(nameof(EbayListing.StoreId)).Exists())
            _ = Create.TableFor<EbayListing>();

        //order table
        if (!Schema.Table(nameof(EbayOrder)).Column(nameof(EbayOrder.StoreId)).Exists())
            _ = Create.TableFor<EbayOrder>();

        //order-item table
        if (!Schema.Table(nameof(EbayOrderItem)).Column(nameof(EbayOrderItem.StoreId)).Exists())
            _ = Create.TableFor<EbayOrderItem>();

        //log table
        if (!Schema.Table(nameof(EbayLog)).Column(nameof(EbayLog.StoreId)).Exists())
            _ = Create.TableFor<EbayLog>();

        //indexes
        CreateIndexIfNotExists(nameof(EbayCategoryMap), CategoryMapAccountCategoryIndex, true,
            nameof(EbayCategoryMap.AccountId), nameof(EbayCategoryMap.CategoryId));
        // This unique index allows each SKU at most once per account, so rows that already repeat
        // an account and SKU pair stop the index from being created.
        CreateIndexIfNotExists(nameof(EbayListing), ListingAccountSkuIndex, true,
            nameof(EbayListing.AccountId), nameof(EbayListing.Sku));
        CreateIndexIfNotExists(nameof(EbayListing), ListingAccountStatusIndex, false,
            nameof(EbayListing.AccountId), nameof(EbayListing.StatusId));
        CreateIndexIfNotExists(nameof(EbayListing), ListingProductIndex, false, nameof(EbayListing.ProductId));
        CreateIndexIfNotExists(nameof(EbayListing), ListingExternalIdIndex, false, nameof(EbayListing.ListingId));
        // Uniqueness here covers EbayOrderId alone, across all accounts, unlike the listing SKU
        // index, which is scoped by AccountId.
        CreateIndexIfNotExists(nameof(EbayOrder), OrderEbayOrderIdIndex, true, nameof(EbayOrder.EbayOrderId));
        CreateIndexIfNotExists(nameof(EbayOrder), OrderOrderIdIndex, false, nameof(EbayOrder.OrderId));
        CreateIndexIfNotExists(nameof(EbayOrder), OrderTrackingIndex, false,
            nameof(EbayOrder.AccountId), nameof(EbayOrder.TrackingStatusId));
        CreateIndexIfNotExists(nameof(EbayOrderItem), OrderItemEbayOrderIndex, false, nameof(EbayOrderItem.EbayOrderId));
        CreateIndexIfNotExists(nameof(EbayOrderItem), OrderItemOrderItemIndex, false, nameof(EbayOrderItem.OrderItemId));

        // The helper always sorts ascending, so this descending index on CreatedOnUtc is built
        // inline, with its own existence check.
        if (!Schema.Table(nameof(EbayLog)).Index(LogCreatedOnIndex).Exists())
            Create.Index(LogCreatedOnIndex).OnTable(nameof(EbayLog))
                .OnColumn(nameof(EbayLog.CreatedOnUtc)).Descending().WithOptions().NonClustered();
        CreateIndexIfNotExists(nameof(EbayLog), LogOrderIndex, false, nameof(EbayLog.OrderId));
        CreateIndexIfNotExists(nameof(EbayLog), LogProductIndex, false, nameof(EbayLog.ProductId));
    }

    /// <summary>
    /// Collect the DB DOWN migration expressions.
    /// </summary>
    public override void Down()
    {
        //drop the tables that exist
        var tableNames = new[]
        {
            LogTableName,
            OrderItemTableName,
            OrderTableName,
            ListingTableName,
            CategoryMapTableName,
            AccountTableName
        };

        // Tables are dropped from log to account, the reverse of the order Up creates them, and
        // each one is probed by its StoreId column, as in Up.
        foreach (var tableName in tableNames)
        {
            if (Schema.Table(tableName).Column(nameof(EbayLog.StoreId)).Exists())
                Delete.Table(tableName);
        }
    }
}
