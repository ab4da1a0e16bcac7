// Stand-in for nopCommerce (Nop.Core): entity base, contexts, helpers, paged lists and async query helpers.
using System.Globalization;
using System.Linq.Expressions;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core;

/// <summary>Base of every entity kept in the stand-in's store.</summary>
public abstract class BaseEntity
{
    public int Id { get; set; }

    internal BaseEntity Copy() => (BaseEntity)MemberwiseClone();
}

public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
    Task<Language> GetWorkingLanguageAsync();
}

public interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();
}

public interface IWebHelper
{
    string GetStoreLocation();
}

public static class CommonHelper
{
    public static string EnsureMaximumLength(string str, int maxLength)
    {
        return str == null || str.Length <= maxLength ? str : str[..maxLength];
    }

    public static string GenerateRandomDigitCode(int length)
    {
        return string.Concat(Enumerable.Range(0, length).Select(_ => RandomNumberGenerator.GetInt32(10).ToString(CultureInfo.InvariantCulture)));
    }
}

public class NopException : Exception
{
    public NopException(string message) : base(message)
    {
    }
}

public static class MimeTypes
{
    public const string ApplicationJson = "application/json";
    public const string ImagePng = "image/png";
}

public interface IPagedList<T> : IList<T>
{
    int PageIndex { get; }
    int PageSize { get; }
    int TotalCount { get; }
    int TotalPages { get; }
}

public class PagedList<T> : List<T>, IPagedList<T>
{
    public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
    {
        pageSize = Math.Max(pageSize, 1);
        pageIndex = Math.Max(pageIndex, 0);
        TotalCount = totalCount ?? source.Count;
        PageSize = pageSize;
        PageIndex = pageIndex;
        TotalPages = (int)((TotalCount + (long)pageSize - 1) / pageSize);
        var skip = totalCount.HasValue ? 0 : (long)pageIndex * pageSize;
        AddRange(source.Skip((int)Math.Min(skip, int.MaxValue)).Take(pageSize));
    }

    public int PageIndex { get; }
    public int PageSize { get; }
    public int TotalCount { get; }
    public int TotalPages { get; }
}

/// <summary>Async-looking query helpers over the in-memory tables (they run synchronously).</summary>
public static class AsyncIQueryableExtensions
{
    public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => Task.FromResult(source.ToList());

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) => Task.FromResult(source.FirstOrDefault());

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) =>
        Task.FromResult(source.FirstOrDefault(predicate));

    public static Task<bool> AnyAsync<T>(this IQueryable<T> source) => Task.FromResult(source.Any());

    public static Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize) =>
        Task.FromResult<IPagedList<T>>(new PagedList<T>(source.ToList(), pageIndex, pageSize));

    public static IPagedList<T> ToPagedList<T>(this IEnumerable<T> source, int pageIndex, int pageSize) =>
        new PagedList<T>(source.ToList(), pageIndex, pageSize);

    internal static Task<IList<T>> ToListResult<T>(this IEnumerable<T> source) => Task.FromResult<IList<T>>(source.ToList());
}

/// <summary>The signed-in admin (the catalogue's administrator) and the working language.</summary>
public class WorkContext(IRepository<Customer> customers, IRepository<CustomerRole> roles,
    IRepository<CustomerCustomerRoleMapping> mappings, IRepository<Language> languages, IStoreContext storeContext) : IWorkContext
{
    /// <summary>
    /// Gives the lowest-Id undeleted customer in the Administrators role, else the lowest-Id
    /// undeleted customer, or null when there is none; nopCommerce instead resolves the request's
    /// customer from its authentication and guest cookies.
    /// </summary>
    public Task<Customer> GetCurrentCustomerAsync()
    {
        var adminRole = roles.Table.FirstOrDefault(r => r.SystemName == NopCustomerDefaults.AdministratorsRoleName);
        var adminIds = mappings.Table.Where(m => m.CustomerRoleId == (adminRole == null ? -1 : adminRole.Id)).Select(m => m.CustomerId).ToList();
        var active = customers.Table.Where(c => !c.Deleted).OrderBy(c => c.Id).ToList();
        return Task.FromResult(active.FirstOrDefault(c => adminIds.Contains(c.Id)) ?? active.FirstOrDefault());
    }

    public async Task<Language> GetWorkingLanguageAsync()
    {
        // Only the store's default language counts here, then the first published language by
        // display order and Id; nopCommerce also weighs the customer's own language choice.
        var store = await storeContext.GetCurrentStoreAsync();
        var published = languages.Table.Where(l => l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToList();
        return published.FirstOrDefault(l => l.Id == store?.DefaultLanguageId) ?? published.FirstOrDefault();
    }
}

/// <summary>The store whose URL host matches the request, else the first store.</summary>
public class StoreContext(IRepository<Store> stores, IHttpContextAccessor httpContextAccessor) : IStoreContext
{
    public Task<Store> GetCurrentStoreAsync()
    {
        var all = stores.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToList();
        var host = httpContextAccessor.HttpContext?.Request.Host.Host;
        var store = host == null ? null : all.FirstOrDefault(s =>
            Uri.TryCreate(s.Url ?? string.Empty, UriKind.Absolute, out var url) && url.Host.Equals(host, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(store ?? all.FirstOrDefault());
    }
}

public class WebHelper(IHttpContextAccessor httpContextAccessor, IRepository<Store> stores) : IWebHelper
{
    public string GetStoreLocation()
    {
        var request = httpContextAccessor.HttpContext?.Request;
        var location = request != null && request.Host.HasValue
            ? $"{request.Scheme}://{request.Host}{request.PathBase}"
            : stores.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).FirstOrDefault()?.Url ?? string.Empty;
        return location.TrimEnd('/') + "/";
    }
}
