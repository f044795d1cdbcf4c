// Stand-in for the host's Nop.Core.Domain.Media types: written from the plug-ins' callers.
using System;
using Nop.Core;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public string MimeType { get; set; }
        public string SeoFilename { get; set; }
        public string AltAttribute { get; set; }
        public string TitleAttribute { get; set; }

        // One-to-one: the key lives on the dependent side, PictureBinary.PictureId.
        public PictureBinary PictureBinary { get; set; }
    }

    public class PictureBinary : BaseEntity
    {
        public int PictureId { get; set; }
        public Picture Picture { get; set; }
        public byte[] BinaryData { get; set; }
    }

    public class Download : BaseEntity
    {
        public Guid DownloadGuid { get; set; }
        public byte[] DownloadBinary { get; set; }
        public string ContentType { get; set; }
        public string Filename { get; set; }
        public string Extension { get; set; }
    }

    public class MediaSettings : ISettings
    {
        public int ProductThumbPictureSizeOnProductDetailsPage { get; set; }
        public int CartThumbPictureSize { get; set; }
        public int MiniCartThumbPictureSize { get; set; }
        public int ImageSquarePictureSize { get; set; }
    }
}
