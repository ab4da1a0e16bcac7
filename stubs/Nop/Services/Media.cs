// Stand-in for nopCommerce (Nop.Services.Media): picture URLs under the store URL.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Data;

namespace Nop.Services.Media;

public interface IPictureService
{
    /// <summary>"{store}/images/thumbs/{id:0000000}_{seo name}[_{size}].{ext}"; the default picture's URL or "" when there is no picture.</summary>
    Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null,
        PictureType defaultPictureType = PictureType.Entity);
    Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);
}

public class PictureService(IRepository<Picture> pictures, IRepository<ProductPicture> productPictures, IWebHelper webHelper) : IPictureService
{
    public async Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null,
        PictureType defaultPictureType = PictureType.Entity)
    {
        var location = (string.IsNullOrEmpty(storeLocation) ? webHelper.GetStoreLocation() : storeLocation).TrimEnd('/') + "/images/thumbs/";
        var size = targetSize > 0 ? $"_{targetSize}" : string.Empty;
        var picture = pictureId > 0 ? await pictures.GetByIdAsync(pictureId) : null;
        if (picture == null)
            return showDefaultPicture ? $"{location}default-image{size}.png" : string.Empty;

        // The MIME subtype is taken as is, so image/jpeg gives jpeg; nopCommerce also maps some
        // subtypes, such as pjpeg to jpg, and writes the thumbnail file, which this stub never
        // does.
        var extension = picture.MimeType?.Split('/').LastOrDefault() ?? "png";
        var name = string.IsNullOrEmpty(picture.SeoFilename) ? string.Empty : "_" + picture.SeoFilename;
        return $"{location}{picture.Id:0000000}{name}{size}.{extension}";
    }

    public Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
    {
        var ids = productPictures.Table.Where(pp => pp.ProductId == productId).OrderBy(pp => pp.DisplayOrder).ThenBy(pp => pp.Id)
            .Select(pp => pp.PictureId).ToList();
        var byId = pictures.Table.Where(p => ids.Contains(p.Id)).ToDictionary(p => p.Id);
        return ids.Where(byId.ContainsKey).Select(id => byId[id])
            .Take(recordsToReturn > 0 ? recordsToReturn : int.MaxValue).ToListResult();
    }
}
