// Stand-in for the host's admin product model (Nop.Web.Areas.Admin.Models.Catalog): the fields a product grid row shows.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    public partial class ProductModel : BaseNopEntityModel
    {
        public string Name { get; set; }

        public string Sku { get; set; }

        public decimal Price { get; set; }

        public bool Published { get; set; }
    }
}
