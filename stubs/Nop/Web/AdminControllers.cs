// Stand-in for nopCommerce (Nop.Web.Areas.Admin.Controllers): base of admin controllers (area Admin; the admin is always signed in).
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Areas.Admin.Controllers;

[Area("Admin")]
public abstract class BaseAdminController : BaseController
{
}
