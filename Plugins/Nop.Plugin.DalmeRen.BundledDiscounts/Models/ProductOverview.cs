/*
 * Compact product summary for display, with id, name, SeName and a picture model that the
 * constructor creates so it is not null until reassigned.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Models.Media;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Models
{
    public class ProductOverview : BaseNopModel
    {
        public ProductOverview()
        {
            DefaultPictureModel = new PictureModel();
        }

        public int ProductId { get; set; }

        public string ProductName { get; set; }

        public string SeName { get; set; }

        public PictureModel DefaultPictureModel { get; set; }
    }
}
