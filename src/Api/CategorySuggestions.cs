/*
 * Nullable-annotated Newtonsoft.Json classes for category suggestions and aspect metadata. A
 * suggestion response holds a list of suggestions, each naming a category plus its ancestor chain
 * and tree level. Aspect metadata holds a list of aspects, each with a constraint block and its
 * allowed values. Every member is nullable, so any missing key deserializes to null.
 */
#nullable enable

using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

/// <summary>
/// Holds only a tree id and version; none of the types in this file derive from it.
/// </summary>
public class BaseCategoryTree
{
    [JsonProperty("categoryTreeId")]
    public string? CategoryTreeId { get; set; }
    [JsonProperty("categoryTreeVersion")]
    public string? CategoryTreeVersion { get; set; }
}

public class CategorySuggestionResponse
{
    [JsonProperty("categorySuggestions")]
    public List<CategorySuggestion>? CategorySuggestions { get; set; }
    [JsonProperty("categoryTreeId")]
    public string? CategoryTreeId { get; set; }
}

public class CategorySuggestion
{
    [JsonProperty("category")]
    public TaxonomyCategory? Category { get; set; }
    /// <summary>
    /// Ancestor entries repeat the id and name pair of TaxonomyCategory and add their own tree
    /// level, so each entry's depth is read from the entry itself.
    /// </summary>
    [JsonProperty("categoryTreeNodeAncestors")]
    public List<AncestorReference>? CategoryTreeNodeAncestors { get; set; }
    [JsonProperty("categoryTreeNodeLevel")]
    public int? CategoryTreeNodeLevel { get; set; }
}

public class TaxonomyCategory
{
    [JsonProperty("categoryId")]
    public string? CategoryId { get; set; }
    [JsonProperty("categoryName")]
    public string? CategoryName { get; set; }
}

public class AncestorReference
{
    [JsonProperty("categoryId")]
    public string? CategoryId { get; set; }
    [JsonProperty("categoryName")]
    public string? CategoryName { get; set; }
    [JsonProperty("categoryTreeNodeLevel")]
    public int? CategoryTreeNodeLevel { get; set; }
}

public class AspectMetadata
{
    [JsonProperty("aspects")]
    public List<Aspect>? Aspects { get; set; }
}

public class Aspect
{
    [JsonProperty("localizedAspectName")]
    public string? LocalizedAspectName { get; set; }
    [JsonProperty("aspectConstraint")]
    public AspectConstraint? AspectConstraint { get; set; }
    [JsonProperty("aspectValues")]
    public List<AspectValue>? AspectValues { get; set; }
}

/// <summary>
/// Every flag and mode is kept as a raw string or nullable bool with no enum mapping, so unexpected
/// values pass through unchanged and a missing aspectRequired is null, not false.
/// </summary>
public class AspectConstraint
{
    [JsonProperty("aspectRequired")]
    public bool? AspectRequired { get; set; }
    [JsonProperty("aspectUsage")]
    public string? AspectUsage { get; set; }
    [JsonProperty("aspectDataType")]
    public string? AspectDataType { get; set; }
    [JsonProperty("aspectMode")]
    public string? AspectMode { get; set; }
    [JsonProperty("itemToAspectCardinality")]
    public string? ItemToAspectCardinality { get; set; }
    [JsonProperty("aspectEnabledForVariations")]
    public bool? AspectEnabledForVariations { get; set; }
}

public class AspectValue
{
    [JsonProperty("localizedValue")]
    public string? LocalizedValue { get; set; }
}
