// Stand-in for the host's media and SEO services: pictures (served inline as data URLs), downloads, URL slugs.
using System;
using System.Collections.Generic;
using System.Linq;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Seo;

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Picture GetPictureById(int pictureId);

        IList<Picture> GetPicturesByProductId(int productId, int recordsToReturn = 0);

        string GetPictureUrl(Picture picture, int targetSize = 0, bool showDefaultPicture = true);

        Picture GetProductPicture(Product product, string attributesXml);
    }

    public class PictureService : IPictureService
    {
        private readonly IRepository<Picture> _pictureRepository;
        private readonly IRepository<PictureBinary> _pictureBinaryRepository;
        private readonly IRepository<ProductPicture> _productPictureRepository;

        public PictureService(IRepository<Picture> pictureRepository, IRepository<PictureBinary> pictureBinaryRepository, IRepository<ProductPicture> productPictureRepository)
        {
            _pictureRepository = pictureRepository;
            _pictureBinaryRepository = pictureBinaryRepository;
            _productPictureRepository = productPictureRepository;
        }

        public virtual Picture GetPictureById(int pictureId)
        {
            return pictureId == 0 ? null : _pictureRepository.GetById(pictureId);
        }

        public virtual IList<Picture> GetPicturesByProductId(int productId, int recordsToReturn = 0)
        {
            var query = _productPictureRepository.Table.Where(pp => pp.ProductId == productId).OrderBy(pp => pp.DisplayOrder).ThenBy(pp => pp.Id)
                .Join(_pictureRepository.Table, pp => pp.PictureId, p => p.Id, (pp, p) => p);
            return (recordsToReturn > 0 ? query.Take(recordsToReturn) : query).ToList();
        }

        //no thumbnails and no default picture here: the picture's own bytes, or empty
        public virtual string GetPictureUrl(Picture picture, int targetSize = 0, bool showDefaultPicture = true)
        {
            if (picture == null)
                return string.Empty;
            var binary = _pictureBinaryRepository.Table.Where(b => b.PictureId == picture.Id).Select(b => b.BinaryData).FirstOrDefault();
            return binary == null ? string.Empty : $"data:{picture.MimeType};base64,{Convert.ToBase64String(binary)}";
        }

        //attribute combinations carry no pictures here: the product's first picture
        public virtual Picture GetProductPicture(Product product, string attributesXml)
        {
            // A null product gives null in this stub; nopCommerce throws ArgumentNullException.
            return product == null ? null : GetPicturesByProductId(product.Id, 1).FirstOrDefault();
        }
    }

    public interface IDownloadService
    {
        Download GetDownloadByGuid(Guid downloadGuid);
    }

    public class DownloadService : IDownloadService
    {
        private readonly IRepository<Download> _downloadRepository;

        public DownloadService(IRepository<Download> downloadRepository)
        {
            _downloadRepository = downloadRepository;
        }

        public virtual Download GetDownloadByGuid(Guid downloadGuid)
        {
            return downloadGuid == Guid.Empty ? null : _downloadRepository.Table.FirstOrDefault(d => d.DownloadGuid == downloadGuid);
        }
    }
}

namespace Nop.Services.Seo
{
    public interface IUrlRecordService
    {
        string GetSeName<T>(T entity) where T : BaseEntity;
    }

    public class UrlRecordService : IUrlRecordService
    {
        private readonly IRepository<UrlRecord> _urlRecordRepository;

        public UrlRecordService(IRepository<UrlRecord> urlRecordRepository)
        {
            _urlRecordRepository = urlRecordRepository;
        }

        //the entity's active slug for all languages, else empty
        public virtual string GetSeName<T>(T entity) where T : BaseEntity
        {
            var entityName = entity?.GetType().Name;
            return entity == null ? string.Empty : _urlRecordRepository.Table
                .Where(u => u.EntityId == entity.Id && u.EntityName == entityName && u.IsActive && u.LanguageId == 0)
                .Select(u => u.Slug).FirstOrDefault() ?? string.Empty;
        }
    }
}
