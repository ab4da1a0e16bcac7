// Stand-in for nopCommerce (Nop.Services.Stores): stores and store mappings.
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();
    Task<Store> GetStoreByIdAsync(int storeId);
}

public interface IStoreMappingService
{
    /// <summary>True when the entity is not limited to stores or is mapped to the store.</summary>
    Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
}

public class StoreService(IRepository<Store> stores, IRepository<StoreMapping> mappings) : IStoreService, IStoreMappingService
{
    public Task<IList<Store>> GetAllStoresAsync() =>
        stores.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToListResult();

    public Task<Store> GetStoreByIdAsync(int storeId) => stores.GetByIdAsync(storeId);

    public Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported =>
        Task.FromResult(entity != null && (!entity.LimitedToStores
            || mappings.Table.Any(m => m.EntityId == entity.Id && m.EntityName == typeof(TEntity).Name && m.StoreId == storeId)));
}
