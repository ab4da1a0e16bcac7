// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.ModelBinding): display names from locale resources.
using System.ComponentModel;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>Display name = the locale resource of the key in the working language (read each time a label is rendered).</summary>
public class NopResourceDisplayNameAttribute : DisplayNameAttribute
{
    public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

    public string ResourceKey { get; }

    public override string DisplayName =>
        EngineContext.Current.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
}
