// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.Filters): permission check and public-store access attributes.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>Answers 403 unless the signed-in admin holds the permission.</summary>
public class CheckPermissionAttribute : TypeFilterAttribute
{
    public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
    {
        Arguments = [permissionSystemName];
    }

    private sealed class CheckPermissionFilter : IAsyncAuthorizationFilter
    {
        private readonly string _permissionSystemName;
        private readonly IPermissionService _permissionService;

        public CheckPermissionFilter(string permissionSystemName, IPermissionService permissionService)
        {
            _permissionSystemName = permissionSystemName;
            _permissionService = permissionService;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (!await _permissionService.AuthorizeAsync(_permissionSystemName))
                context.Result = new ContentResult { StatusCode = 403, Content = $"Access denied: {_permissionSystemName}" };
        }
    }
}

/// <summary>The stand-in has no public-store access check; the attribute only records whether to skip it.</summary>
public class CheckAccessPublicStoreAttribute : Attribute
{
    public CheckAccessPublicStoreAttribute(bool ignore = false) => IgnoreFilter = ignore;
    public bool IgnoreFilter { get; }
}

/// <summary>The stand-in's store is never closed; the attribute only records whether to skip the check.</summary>
public class CheckAccessClosedStoreAttribute : Attribute
{
    public CheckAccessClosedStoreAttribute(bool ignore = false) => IgnoreFilter = ignore;
    public bool IgnoreFilter { get; }
}

/// <summary>The stand-in has no SEO language codes in URLs; the attribute only records whether to skip the check.</summary>
public class CheckLanguageSeoCodeAttribute : Attribute
{
    public CheckLanguageSeoCodeAttribute(bool ignore = false) => IgnoreFilter = ignore;
    public bool IgnoreFilter { get; }
}
