// Stand-in for nopCommerce (Nop.Services.Catalog): catalogue services over the in-memory store.
using System.Net;
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface ICategoryService
{
    Task<Category> GetCategoryByIdAsync(int categoryId);
    Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false);
    Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>", int languageId = 0);
}

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
    Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
    Task<IList<Product>> GetProductsBySkuAsync(string[] skus, int vendorId = 0);
    Task<Product> GetProductBySkuAsync(string sku);
    Task InsertProductAsync(Product product);
    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
    Task<int> GetTotalStockQuantityAsync(Product product, bool useReservedQuantity = true, int warehouseId = 0);
}

public interface IProductAttributeService
{
    Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
    Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId);
    Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
    Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId);
}

public interface IProductAttributeParser
{
    /// <summary>The values selected in an attributes XML (&lt;Attributes&gt;&lt;ProductAttribute ID="mapping"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;id...).</summary>
    Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0);
}

public interface IProductAttributeFormatter
{
    Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
        bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true);
}

public interface ISpecificationAttributeService
{
    Task<IList<SpecificationAttribute>> GetAllSpecificationAttributesAsync();
    Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId);
    Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOptionId);
    Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0);
}

public interface IManufacturerService
{
    Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
    Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
}

public class CategoryService(IRepository<Category> categories) : ICategoryService
{
    public Task<Category> GetCategoryByIdAsync(int categoryId) => categories.GetByIdAsync(categoryId);

    /// <summary>
    /// storeId is ignored and no store mapping or access rules are applied, whereas nopCommerce
    /// filters on these when showHidden is false.
    /// </summary>
    public Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false) =>
        categories.Table.Where(c => !c.Deleted && (showHidden || c.Published))
            .OrderBy(c => c.ParentCategoryId).ThenBy(c => c.DisplayOrder).ThenBy(c => c.Id).ToListResult();

    /// <summary>"Root{separator}…{separator}Category", following ParentCategoryId through the given list (or the store).</summary>
    public Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>", int languageId = 0)
    {
        // languageId is ignored, so names are never localized as nopCommerce does. The seen set
        // ends the walk if parents form a cycle.
        var all = (allCategories ?? categories.Table.ToList()).ToDictionary(c => c.Id);
        var names = new List<string>();
        var seen = new HashSet<int>();
        for (var current = category; current != null && seen.Add(current.Id); current = all.GetValueOrDefault(current.ParentCategoryId))
            names.Insert(0, current.Name);
        return Task.FromResult(string.Join(separator, names));
    }
}

public class ProductService(IRepository<Product> products, IRepository<ProductAttributeCombination> combinations) : IProductService
{
    public Task<Product> GetProductByIdAsync(int productId) => products.GetByIdAsync(productId);

    public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) => products.GetByIdsAsync(productIds);

    /// <summary>
    /// vendorId is ignored. nopCommerce limits the result to that vendor's products when vendorId
    /// is not 0.
    /// </summary>
    public Task<IList<Product>> GetProductsBySkuAsync(string[] skus, int vendorId = 0)
    {
        var wanted = (skus ?? []).Select(s => s?.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return products.Table.Where(p => !p.Deleted && p.Sku != null && wanted.Contains(p.Sku)).ToListResult();
    }

    public Task<Product> GetProductBySkuAsync(string sku)
    {
        sku = sku?.Trim();
        return Task.FromResult(string.IsNullOrEmpty(sku) ? null
            : products.Table.Where(p => !p.Deleted && string.Equals(p.Sku, sku, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Id).FirstOrDefault());
    }

    public Task InsertProductAsync(Product product) => products.InsertAsync(product);

    /// <summary>Changes the product's stock, or the matching combination's when stock is managed by attributes.</summary>
    public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        // The message is ignored here. No stock quantity history, low-stock handling or warehouse
        // inventory is applied, unlike nopCommerce.
        if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
        {
            var stored = await products.GetByIdAsync(product.Id);
            stored.StockQuantity += quantityToChange;
            product.StockQuantity = stored.StockQuantity;
            await products.UpdateAsync(stored);
        }
        else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
        {
            // This needs the exact AttributesXml text, while nopCommerce compares the parsed
            // attribute values. XML that differs only in layout finds no combination here, so the
            // stock is left unchanged.
            var combination = combinations.Table.FirstOrDefault(c => c.ProductId == product.Id && c.AttributesXml == attributesXml);
            if (combination == null)
                return;
            combination.StockQuantity += quantityToChange;
            await combinations.UpdateAsync(combination);
        }
    }

    /// <summary>
    /// useReservedQuantity and warehouseId are ignored. nopCommerce returns 0 when stock is not
    /// managed per product, and it sums warehouse inventories for products that use multiple
    /// warehouses.
    /// </summary>
    public Task<int> GetTotalStockQuantityAsync(Product product, bool useReservedQuantity = true, int warehouseId = 0) =>
        Task.FromResult(product.StockQuantity);
}

public class ProductAttributeService(IRepository<ProductAttribute> attributes, IRepository<ProductAttributeMapping> mappings,
    IRepository<ProductAttributeValue> values, IRepository<ProductAttributeCombination> combinations,
    IRepository<ProductAttributeCombinationPicture> combinationPictures) : IProductAttributeService, IProductAttributeParser, IProductAttributeFormatter
{
    public Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => attributes.GetByIdAsync(productAttributeId);

    public Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId) => mappings.GetByIdAsync(productAttributeMappingId);

    public Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
        combinations.Table.Where(c => c.ProductId == productId).OrderBy(c => c.Id).ToListResult();

    public Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
        combinations.GetByIdAsync(productAttributeCombinationId);

    public Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        sku = sku?.Trim();
        return Task.FromResult(string.IsNullOrEmpty(sku) ? null
            : combinations.Table.Where(c => string.Equals(c.Sku, sku, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Id).FirstOrDefault());
    }

    public Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId) =>
        combinationPictures.Table.Where(p => p.ProductAttributeCombinationId == combinationId).ToListResult();

    public Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0)
    {
        var selected = new List<ProductAttributeValue>();
        if (string.IsNullOrWhiteSpace(attributesXml))
            return selected.ToListResult();

        foreach (var attribute in XDocument.Parse(attributesXml).Root?.Elements("ProductAttribute") ?? [])
        {
            if (!int.TryParse(attribute.Attribute("ID")?.Value, out var mappingId) || productAttributeMappingId > 0 && mappingId != productAttributeMappingId)
                continue;
            foreach (var valueElement in attribute.Elements("ProductAttributeValue").Elements("Value"))
            {
                if (int.TryParse(valueElement.Value.Trim(), out var valueId)
                    && values.Table.FirstOrDefault(v => v.Id == valueId && v.ProductAttributeMappingId == mappingId) is { } value)
                    selected.Add(value);
            }
        }
        return selected.ToListResult();
    }

    /// <summary>"Attribute: Value" for each selected value, joined by the separator.</summary>
    public async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
        bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true)
    {
        // Only attribute names and values are written. renderPrices, renderGiftCardAttributes and
        // allowHyperlinks are ignored, where nopCommerce can add price adjustments, gift card
        // details and links to uploaded files.
        if (!renderProductAttributes)
            return string.Empty;
        var lines = new List<string>();
        foreach (var value in await ParseProductAttributeValuesAsync(attributesXml))
        {
            var mapping = await mappings.GetByIdAsync(value.ProductAttributeMappingId);
            var attribute = mapping == null ? null : await attributes.GetByIdAsync(mapping.ProductAttributeId);
            var line = $"{attribute?.Name}: {value.Name}";
            lines.Add(htmlEncode ? WebUtility.HtmlEncode(line) : line);
        }
        return string.Join(separator, lines);
    }
}

public class SpecificationAttributeService(IRepository<SpecificationAttribute> attributes,
    IRepository<SpecificationAttributeOption> options, IRepository<ProductSpecificationAttribute> productAttributes) : ISpecificationAttributeService
{
    public Task<IList<SpecificationAttribute>> GetAllSpecificationAttributesAsync() =>
        attributes.Table.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Id).ToListResult();

    public Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId) => attributes.GetByIdAsync(specificationAttributeId);

    public Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOptionId) =>
        options.GetByIdAsync(specificationAttributeOptionId);

    public Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0) =>
        productAttributes.Table.Where(a => productId == 0 || a.ProductId == productId)
            .OrderBy(a => a.DisplayOrder).ThenBy(a => a.Id).ToListResult();
}

public class ManufacturerService(IRepository<Manufacturer> manufacturers, IRepository<ProductManufacturer> productManufacturers) : IManufacturerService
{
    public Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => manufacturers.GetByIdAsync(manufacturerId);

    public Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false)
    {
        var visible = manufacturers.Table.Where(m => !m.Deleted && (showHidden || m.Published)).Select(m => m.Id).ToHashSet();
        return productManufacturers.Table.Where(pm => pm.ProductId == productId && visible.Contains(pm.ManufacturerId))
            .OrderBy(pm => pm.DisplayOrder).ThenBy(pm => pm.Id).ToListResult();
    }
}
