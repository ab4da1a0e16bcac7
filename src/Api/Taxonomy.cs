/*
 * Newtonsoft.Json classes for a category tree, a subtree and per-category aspect metadata. Tree
 * nodes nest recursively through ChildCategoryTreeNodes, and each node reuses TaxonomyCategory for
 * its id and name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

public class CategoryTree
{
    [JsonProperty("categoryTreeId")] public string CategoryTreeId { get; set; }
    [JsonProperty("categoryTreeVersion")] public string CategoryTreeVersion { get; set; }
    [JsonProperty("rootCategoryNode")] public CategoryTreeNode RootCategoryNode { get; set; }
}

/// <summary>
/// Recursive: each child is again a CategoryTreeNode, so a walk descends until a node has a null or
/// empty child list; LeafCategory is null when the key is absent.
/// </summary>
public class CategoryTreeNode
{
    [JsonProperty("category")] public TaxonomyCategory Category { get; set; }
    [JsonProperty("childCategoryTreeNodes")] public List<CategoryTreeNode> ChildCategoryTreeNodes { get; set; }
    [JsonProperty("leafCategory")] public bool? LeafCategory { get; set; }
}

public class CategorySubtree
{
    [JsonProperty("categorySubtreeNode")] public CategoryTreeNode CategorySubtreeNode { get; set; }
}

public class ItemAspectsMetadata
{
    [JsonProperty("categoryId")] public string CategoryId { get; set; }
    [JsonProperty("categoryTreeId")] public string CategoryTreeId { get; set; }
    [JsonProperty("aspects")] public List<ItemAspect> Aspects { get; set; }
}

/// <summary>
/// Parallels Aspect from the suggestion classes, with an extra type key and ItemAspectConstraint,
/// which has no aspectDataType field.
/// </summary>
public class ItemAspect
{
    [JsonProperty("localizedAspectName")] public string LocalizedAspectName { get; set; }
    [JsonProperty("type")] public string Type { get; set; }
    [JsonProperty("aspectConstraint")] public ItemAspectConstraint AspectConstraint { get; set; }
    [JsonProperty("aspectValues")] public List<ItemAspectValue> AspectValues { get; set; }
}

public class ItemAspectConstraint
{
    [JsonProperty("aspectUsage")] public string AspectUsage { get; set; }
    [JsonProperty("aspectRequired")] public bool? AspectRequired { get; set; }
    [JsonProperty("aspectEnabledForVariations")] public bool? AspectEnabledForVariations { get; set; }
    [JsonProperty("aspectMode")] public string AspectMode { get; set; }
    /// <summary>
    /// Cardinality and mode stay raw strings; no enum maps them.
    /// </summary>
    [JsonProperty("itemToAspectCardinality")] public string ItemToAspectCardinality { get; set; }
}

public class ItemAspectValue
{
    [JsonProperty("localizedValue")] public string LocalizedValue { get; set; }
}
