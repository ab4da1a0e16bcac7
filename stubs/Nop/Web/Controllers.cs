// Stand-in for nopCommerce (Nop.Web.Framework.Controllers): controller bases and form-button attributes.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Controllers;

public abstract class BaseController : Controller
{
}

public abstract class BasePluginController : BaseController
{
}

/// <summary>The action is selected only for a form that contains one of the given keys (submit button names).</summary>
public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
{
    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;
        return request.HasFormContentType && submitButtonNames.Any(name => request.Form.ContainsKey(name));
    }
}

/// <summary>Sets the bool action argument to whether the form contains the given key.</summary>
public class ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName) : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var request = context.HttpContext.Request;
        context.ActionArguments[actionParameterName] = request.HasFormContentType && request.Form.ContainsKey(formKeyName);
    }
}
