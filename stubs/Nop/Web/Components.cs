// Stand-in for nopCommerce (Nop.Web.Framework.Components): base of view components.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

public abstract class NopViewComponent : ViewComponent
{
}
