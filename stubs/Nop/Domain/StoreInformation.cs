// Stand-in for nopCommerce (Nop.Core.Domain): store information settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain;

public class StoreInformationSettings : ISettings
{
    public int LogoPictureId { get; set; }
}
