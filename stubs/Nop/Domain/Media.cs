// Stand-in for nopCommerce (Nop.Core.Domain.Media): pictures.
namespace Nop.Core.Domain.Media;

public enum PictureType
{
    Entity = 1,
    Avatar = 10
}

/// <summary>
/// No TitleAttribute, unlike nopCommerce's Picture.
/// </summary>
public class Picture : BaseEntity
{
    public string MimeType { get; set; }
    public string SeoFilename { get; set; }
    public string AltAttribute { get; set; }
}
