// Stand-in for nopCommerce (Nop.Services.Customers): customers, roles and passwords.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);
    Task<Customer> GetCustomerByEmailAsync(string email);
    Task InsertCustomerAsync(Customer customer);
    Task UpdateCustomerAsync(Customer customer);
    Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);
    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
    Task InsertCustomerRoleAsync(CustomerRole customerRole);
    Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);
    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);
    Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
    Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);
}

public class CustomerService(IRepository<Customer> customers, IRepository<CustomerPassword> passwords, IRepository<CustomerRole> roles,
    IRepository<CustomerCustomerRoleMapping> mappings) : ICustomerService
{
    public Task<Customer> GetCustomerByIdAsync(int customerId) => customers.GetByIdAsync(customerId);

    public Task<Customer> GetCustomerByEmailAsync(string email) => Task.FromResult(string.IsNullOrWhiteSpace(email) ? null
        : customers.Table.Where(c => string.Equals(c.Email, email.Trim(), StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Id).FirstOrDefault());

    public Task InsertCustomerAsync(Customer customer) => customers.InsertAsync(customer);

    public Task UpdateCustomerAsync(Customer customer) => customers.UpdateAsync(customer);

    public Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) => passwords.InsertAsync(customerPassword);

    /// <summary>
    /// Unlike nopCommerce, a blank name does not give null here: it matches any role whose system
    /// name equals it.
    /// </summary>
    public Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName) =>
        Task.FromResult(roles.Table.FirstOrDefault(r => string.Equals(r.SystemName, systemName, StringComparison.OrdinalIgnoreCase)));

    public Task InsertCustomerRoleAsync(CustomerRole customerRole) => roles.InsertAsync(customerRole);

    public Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false)
    {
        var roleIds = mappings.Table.Where(m => m.CustomerId == customer.Id).Select(m => m.CustomerRoleId).ToHashSet();
        return roles.Table.Where(r => roleIds.Contains(r.Id) && (showHidden || r.Active)).ToListResult();
    }

    public Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping) => mappings.InsertAsync(roleMapping);

    public Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role) =>
        mappings.DeleteAsync(m => m.CustomerId == customer.Id && m.CustomerRoleId == role.Id);

    /// <summary>
    /// nopCommerce throws ArgumentNullException here for a null customer or an empty system name,
    /// while this stub checks neither.
    /// </summary>
    public async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true) =>
        (await GetCustomerRolesAsync(customer, !onlyActiveCustomerRoles))
        .Any(r => string.Equals(r.SystemName, customerRoleSystemName, StringComparison.OrdinalIgnoreCase));
}
