/*
 * Exposes the host's entities as OData entity sets, one controller per entity type; most are empty
 * subclasses that inherit the generic read and write actions. Product and Customer add POST
 * actions that read their arguments from an ODataActionParameters body. The product actions delete
 * all of a product's category, picture or specification links, and the customer actions add or
 * remove a role mapping, answering false instead of failing when nothing changes. AdminController
 * empties the static cache, and PictureController maps pictures to PictureModel so each carries
 * its image bytes from its PictureBinary row.
 */
using System.Linq;
using Microsoft.AspNet.OData;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Data;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.News;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Topics;
using Nop.Core.Domain.Vendors;
using Nop.Plugin.Misc.OData.Models;

namespace Nop.Plugin.Misc.OData.Controllers
{
    #region Entity sets

    /// <summary>
    /// Each empty subclass takes Get, Get by key, Post, Patch and Delete from BaseODataController
    /// with its entity as TEntity, and with them the Bearer requirement inherited from that base
    /// class.
    /// </summary>
    public class CategoryController : BaseODataController<Category> { }
    public class CategoryTemplateController : BaseODataController<CategoryTemplate> { }
    public class ManufacturerController : BaseODataController<Manufacturer> { }
    public class ManufacturerTemplateController : BaseODataController<ManufacturerTemplate> { }
    public class ProductTemplateController : BaseODataController<ProductTemplate> { }
    public class ProductCategoryController : BaseODataController<ProductCategory> { }
    public class ProductManufacturerController : BaseODataController<ProductManufacturer> { }
    public class ProductPictureController : BaseODataController<ProductPicture> { }
    public class ProductAttributeMappingController : BaseODataController<ProductAttributeMapping> { }
    public class ProductTagController : BaseODataController<ProductTag> { }
    public class ProductSpecificationAttributeController : BaseODataController<ProductSpecificationAttribute> { }
    public class ProductAttributeController : BaseODataController<ProductAttribute> { }
    public class ProductReviewHelpfulnessController : BaseODataController<ProductReviewHelpfulness> { }
    public class ProductAttributeCombinationController : BaseODataController<ProductAttributeCombination> { }
    public class ProductAttributeValueController : BaseODataController<ProductAttributeValue> { }
    public class CheckoutAttributeController : BaseODataController<CheckoutAttribute> { }
    public class CheckoutAttributeValueController : BaseODataController<CheckoutAttributeValue> { }
    public class CountryController : BaseODataController<Country> { }
    public class CrossSellProductController : BaseODataController<CrossSellProduct> { }
    public class CurrencyController : BaseODataController<Currency> { }
    public class CustomerRoleController : BaseODataController<CustomerRole> { }
    public class CustomerAttributeController : BaseODataController<CustomerAttribute> { }
    public class CustomerAttributeValueController : BaseODataController<CustomerAttributeValue> { }
    public class DeliveryDateController : BaseODataController<DeliveryDate> { }
    public class DiscountController : BaseODataController<Discount> { }
    public class DiscountRequirementController : BaseODataController<DiscountRequirement> { }
    public class EmailAccountController : BaseODataController<EmailAccount> { }
    public class GenericAttributeController : BaseODataController<GenericAttribute> { }
    public class GiftCardController : BaseODataController<GiftCard> { }
    public class GiftCardUsageHistoryController : BaseODataController<GiftCardUsageHistory> { }
    public class LocaleStringResourceController : BaseODataController<LocaleStringResource> { }
    public class LocalizedPropertyController : BaseODataController<LocalizedProperty> { }
    public class MeasureDimensionController : BaseODataController<MeasureDimension> { }
    public class MeasureWeightController : BaseODataController<MeasureWeight> { }
    public class OrderController : BaseODataController<Order> { }
    public class OrderItemController : BaseODataController<OrderItem> { }
    public class OrderNoteController : BaseODataController<OrderNote> { }
    public class QueuedEmailController : BaseODataController<QueuedEmail> { }
    public class RelatedProductController : BaseODataController<RelatedProduct> { }
    public class ReturnRequestController : BaseODataController<ReturnRequest> { }
    public class SettingController : BaseODataController<Setting> { }
    public class ShipmentController : BaseODataController<Shipment> { }
    public class ShipmentItemController : BaseODataController<ShipmentItem> { }
    public class ShippingMethodController : BaseODataController<ShippingMethod> { }
    public class ShoppingCartItemController : BaseODataController<ShoppingCartItem> { }
    public class SpecificationAttributeController : BaseODataController<SpecificationAttribute> { }
    public class SpecificationAttributeOptionController : BaseODataController<SpecificationAttributeOption> { }
    public class StateProvinceController : BaseODataController<StateProvince> { }
    public class StoreController : BaseODataController<Store> { }
    public class StoreMappingController : BaseODataController<StoreMapping> { }
    public class TaxCategoryController : BaseODataController<TaxCategory> { }
    public class TierPriceController : BaseODataController<TierPrice> { }
    public class UrlRecordController : BaseODataController<UrlRecord> { }
    public class VendorController : BaseODataController<Vendor> { }
    public class WarehouseController : BaseODataController<Warehouse> { }
    public class RewardPointsHistoryController : BaseODataController<RewardPointsHistory> { }
    public class AddressController : BaseODataController<Address> { }
    public class PermissionRecordsController : BaseODataController<PermissionRecord> { }
    public class AclRecordController : BaseODataController<AclRecord> { }
    public class NewsController : BaseODataController<NewsItem> { }
    public class BlogPostController : BaseODataController<BlogPost> { }
    public class BlogCommentController : BaseODataController<BlogComment> { }
    public class TopicController : BaseODataController<Topic> { }
    public class TopicTemplateController : BaseODataController<TopicTemplate> { }
    public class MessageTemplateController : BaseODataController<MessageTemplate> { }
    public class DownloadController : BaseODataController<Download> { }
    public class NewsLetterSubscriptionController : BaseODataController<NewsLetterSubscription> { }
    public class CustomerPasswordController : BaseODataController<CustomerPassword> { }
    public class LanguageController : BaseODataController<Language> { }

    #endregion

    #region Entity sets with operations

    /// <summary>
    /// Besides the inherited entity-set actions, offers three POST actions that each strip one kind
    /// of link from a product. The link rows are deleted, while the product and the linked
    /// categories, pictures and attributes stay in place.
    /// </summary>
    public class ProductController : BaseODataController<Product>
    {
        [HttpPost]
        public IActionResult ClearProductCategoryLinks([FromBody] ODataActionParameters parameters)
        {
            // The body must hold productId as an int. When it is absent the dictionary lookup
            // throws, so the call fails rather than answering false.
            var productId = (int)parameters["productId"];
            var links = Resolve<IRepository<ProductCategory>>();
            // ToList runs the filter in the database first and hands the matched rows to one
            // Delete call. A product with no links yields an empty list, and the action still
            // answers true.
            links.Delete(links.Table.Where(x => x.ProductId == productId).ToList());
            return Ok(true);
        }

        [HttpPost]
        public IActionResult ClearProductPicturesLinks([FromBody] ODataActionParameters parameters)
        {
            // Same steps as above, over the product's picture links.
            var productId = (int)parameters["productId"];
            var links = Resolve<IRepository<ProductPicture>>();
            links.Delete(links.Table.Where(x => x.ProductId == productId).ToList());
            return Ok(true);
        }

        [HttpPost]
        public IActionResult ClearProductSpecificationAttributeLinks([FromBody] ODataActionParameters parameters)
        {
            // Same steps again, over the product's specification attribute links.
            var productId = (int)parameters["productId"];
            var links = Resolve<IRepository<ProductSpecificationAttribute>>();
            links.Delete(links.Table.Where(x => x.ProductId == productId).ToList());
            return Ok(true);
        }
    }

    public class CustomerController : BaseODataController<Customer>
    {
        /// <summary>
        /// Adds the role to the customer; false when either is missing or the customer has it already
        /// </summary>
        [HttpPost]
        public IActionResult CustomerRoleInsert([FromBody] ODataActionParameters parameters)
        {
            // Both ids must be in the body; a missing one makes the lookup throw instead of
            // answering false.
            var customerId = (int)parameters["customerId"];
            var customerRoleId = (int)parameters["customerRoleId"];
            var mappings = Resolve<IRepository<CustomerCustomerRoleMapping>>();
            // Three checks each answer false with 200 OK rather than an error: the customer is
            // missing, the role is missing, or the pair already exists. A repeated call therefore
            // inserts no duplicate; for example, customer 5 already in role 3 gives false and
            // leaves the table unchanged.
            if (Repository.GetById(customerId) == null || Resolve<IRepository<CustomerRole>>().GetById(customerRoleId) == null
                || mappings.Table.Any(x => x.CustomerId == customerId && x.CustomerRoleId == customerRoleId))
                return Ok(false);

            // The role is added by inserting the join row alone; the customer row itself is not
            // updated.
            mappings.Insert(new CustomerCustomerRoleMapping { CustomerId = customerId, CustomerRoleId = customerRoleId });
            return Ok(true);
        }

        /// <summary>
        /// Removes the role from the customer; false when the customer does not have it
        /// </summary>
        [HttpPost]
        public IActionResult CustomerRoleDelete([FromBody] ODataActionParameters parameters)
        {
            var customerId = (int)parameters["customerId"];
            var customerRoleId = (int)parameters["customerRoleId"];
            var mappings = Resolve<IRepository<CustomerCustomerRoleMapping>>();
            // Looks only in the mapping table, so it never checks that the customer or the role
            // exists. Any pair without a row, including unknown ids, gives false.
            var mapping = mappings.Table.FirstOrDefault(x => x.CustomerId == customerId && x.CustomerRoleId == customerRoleId);
            if (mapping == null)
                return Ok(false);

            mappings.Delete(mapping);
            return Ok(true);
        }
    }

    /// <summary>
    /// Serves only the ClearCache function
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class AdminController : ODataController
    {
        /// <summary>
        /// Responds to GET, empties the whole static cache rather than entries of one kind, and
        /// always answers true.
        /// </summary>
        [HttpGet]
        public IActionResult ClearCache()
        {
            HttpContext.RequestServices.GetRequiredService<IStaticCacheManager>().Clear();
            return Ok(true);
        }
    }

    /// <summary>
    /// The pictures, each with its binary
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class PictureController : ODataController
    {
        /// <summary>
        /// Resolved from the request's services on each access; Models and GetPicture both read
        /// through it.
        /// </summary>
        private IRepository<Picture> Pictures => HttpContext.RequestServices.GetRequiredService<IRepository<Picture>>();

        /// <summary>
        /// This projection lets EF read the bytes through the PictureBinary navigation in the same
        /// query, with no Include. It stays an IQueryable, so EnableQuery can filter and page it
        /// before it runs.
        /// </summary>
        private IQueryable<PictureModel> Models => Pictures.Table.Select(x => new PictureModel
        {
            Id = x.Id,
            MimeType = x.MimeType,
            SeoFilename = x.SeoFilename,
            AltAttribute = x.AltAttribute,
            TitleAttribute = x.TitleAttribute,
            Binary = x.PictureBinary.BinaryData
        });

        /// <summary>
        /// Include loads the binary row with the tracked picture, so Copy finds the existing binary
        /// instead of a null one. An unknown key gives null.
        /// </summary>
        private Picture GetPicture(int key)
        {
            return Pictures.Table.Include(x => x.PictureBinary).FirstOrDefault(x => x.Id == key);
        }

        /// <summary>
        /// Writes every model field onto the entity, the bytes included, whether or not the client
        /// sent it. Both Post and Patch rely on this full copy.
        /// </summary>
        private static void Copy(PictureModel model, Picture picture)
        {
            picture.MimeType = model.MimeType;
            picture.SeoFilename = model.SeoFilename;
            picture.AltAttribute = model.AltAttribute;
            picture.TitleAttribute = model.TitleAttribute;
            // A new picture has no binary yet, so one is created here; an existing binary is kept
            // and only its bytes are replaced.
            picture.PictureBinary ??= new PictureBinary();
            picture.PictureBinary.BinaryData = model.Binary;
        }

        [EnableQuery]
        public IActionResult Get()
        {
            return Ok(Models);
        }

        [EnableQuery]
        public IActionResult Get([FromODataUri] int key)
        {
            return Ok(SingleResult.Create(Models.Where(x => x.Id == key)));
        }

        public IActionResult Post([FromBody] PictureModel model)
        {
            if (model == null || !ModelState.IsValid)
                return BadRequest(ModelState);

            var picture = new Picture();
            Copy(model, picture);
            Pictures.Insert(picture);
            // The id exists only after Insert, so it is copied back here, and the Created response
            // carries the new key.
            model.Id = picture.Id;
            return Created(model);
        }

        /// <summary>
        /// The delta is applied to the projected model, not the entity, and Copy then writes all
        /// model fields back. Fields the client left out therefore keep the values the model was
        /// read with.
        /// </summary>
        public IActionResult Patch([FromODataUri] int key, Delta<PictureModel> delta)
        {
            var model = Models.FirstOrDefault(x => x.Id == key);
            if (model == null)
                return NotFound();

            delta.Patch(model);
            // A second query loads the tracked entity for the write; the projected model from the
            // first query cannot be saved.
            var picture = GetPicture(key);
            Copy(model, picture);
            Pictures.Update(picture);
            return Updated(model);
        }

        public IActionResult Delete([FromODataUri] int key)
        {
            // Deleting needs the tracked entity, not the projection, so GetPicture is used; an
            // unknown key gives 404.
            var picture = GetPicture(key);
            if (picture == null)
                return NotFound();

            Pictures.Delete(picture);
            return NoContent();
        }
    }

    #endregion
}
