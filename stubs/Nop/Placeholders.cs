// Stand-in for nopCommerce: namespaces the plugin imports without using a type from them.
#pragma warning disable IDE0161
namespace Nop.Core.Domain.Messages { internal static class NamespaceMarker { } }
namespace Nop.Core.Domain.Seo { internal static class NamespaceMarker { } }
namespace Nop.Services { internal static class NamespaceMarker { } }
namespace Nop.Services.Affiliates { internal static class NamespaceMarker { } }
namespace Nop.Services.Discounts { internal static class NamespaceMarker { } }
namespace Nop.Services.ExportImport { internal static class NamespaceMarker { } }
namespace Nop.Services.Payments { internal static class NamespaceMarker { } }
namespace Nop.Services.Seo { internal static class NamespaceMarker { } }
namespace Nop.Services.Shipping.Pickup { internal static class NamespaceMarker { } }
namespace Nop.Services.Tax { internal static class NamespaceMarker { } }
namespace Nop.Services.Vendors { internal static class NamespaceMarker { } }
namespace Nop.Web.Framework.Extensions { internal static class NamespaceMarker { } }
namespace Nop.Web.Areas.Admin.Factories { internal static class NamespaceMarker { } }
