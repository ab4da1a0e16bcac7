/*
 * Maps each eBay domain entity type to a table of the same name, and supplies no column-name
 * overrides.
 */
using System;
using System.Collections.Generic;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Data.Mapping;
namespace MelveVo.Plugin.Marketplace.Ebay.Data;
public class BaseNameCompatibility : INameCompatibility
{
    /// <summary>
    /// Both properties build a new dictionary on every read, so changes a caller makes to a
    /// returned instance never affect later reads.
    /// </summary>
    public Dictionary<Type, string> TableNames => new Dictionary<Type, string>
    {
        {
            typeof(EbayAccount),
            "EbayAccount"
        },
        {
            typeof(EbayCategoryMap),
            "EbayCategoryMap"
        },
        {
            typeof(EbayListing),
            "EbayListing"
        },
        {
            typeof(EbayOrder),
            "EbayOrder"
        },
        {
            typeof(EbayOrderItem),
            "EbayOrderItem"
        },
        {
            typeof(EbayLog),
            "EbayLog"
        }
    };

    /// <summary>
    /// This dictionary is empty, so no column is given a substitute name.
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new Dictionary<(Type, string), string>();
}
