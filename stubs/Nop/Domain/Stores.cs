// Stand-in for nopCommerce (Nop.Core.Domain.Stores): stores and store mappings.
namespace Nop.Core.Domain.Stores;

public class Store : BaseEntity
{
    public string Name { get; set; }
    public string Url { get; set; }
    public bool SslEnabled { get; set; }
    public int DefaultLanguageId { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>Entity that can be limited to some stores through StoreMapping rows.</summary>
public interface IStoreMappingSupported
{
    bool LimitedToStores { get; set; }
}

public class StoreMapping : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public int StoreId { get; set; }
}
