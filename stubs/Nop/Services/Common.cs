// Stand-in for nopCommerce (Nop.Services.Common): addresses and generic attributes.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Common;

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
    Task InsertAddressAsync(Address address);
    Task UpdateAddressAsync(Address address);
}

public interface IGenericAttributeService
{
    /// <summary>The value stored for the entity and key, else the default.</summary>
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    /// <summary>Stores the value; a null or empty value removes the attribute.</summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

public class AddressService(IRepository<Address> addresses) : IAddressService
{
    public Task<Address> GetAddressByIdAsync(int addressId) => addresses.GetByIdAsync(addressId);

    /// <summary>
    /// The address is inserted as given, whereas nopCommerce's AddressService also sets
    /// CreatedOnUtc and turns a zero CountryId or StateProvinceId into null.
    /// </summary>
    public Task InsertAddressAsync(Address address) => addresses.InsertAsync(address);

    public Task UpdateAddressAsync(Address address) => addresses.UpdateAsync(address);
}

public class GenericAttributeService(IRepository<GenericAttribute> attributes) : IGenericAttributeService
{
    private GenericAttribute Find(BaseEntity entity, string key, int storeId) => attributes.Table.FirstOrDefault(a =>
        a.EntityId == entity.Id && a.KeyGroup == entity.GetType().Name && a.StoreId == storeId && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));

    public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        var attribute = Find(entity, key, storeId);
        return Task.FromResult(attribute == null ? defaultValue : (TPropType)ValueConverter.FromString(attribute.Value, typeof(TPropType)));
    }

    public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        var text = ValueConverter.ToString(value);
        var attribute = Find(entity, key, storeId);
        if (string.IsNullOrEmpty(text))
        {
            if (attribute != null)
                await attributes.DeleteAsync(attribute);
            return;
        }

        if (attribute == null)
        {
            await attributes.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
            return;
        }
        attribute.Value = text;
        await attributes.UpdateAsync(attribute);
    }
}
