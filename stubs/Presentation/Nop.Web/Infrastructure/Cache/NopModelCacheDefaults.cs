// Stand-in for the host's model cache keys: format strings with as many placeholders as the callers fill.
namespace Nop.Web.Infrastructure.Cache
{
    public static partial class NopModelCacheDefaults
    {
        /// <summary>
        /// {0} product id, {1} picture size, {2} default picture shown, {3} language id, {4} secured connection, {5} store id
        /// </summary>
        public const string ProductDefaultPictureModelKey = "Nop.pres.product.detailspictures-{0}-{1}-{2}-{3}-{4}-{5}";

        /// <summary>
        /// {0} cart item id, {1} picture size, {2} default picture shown, {3} language id, {4} secured connection, {5} store id
        /// </summary>
        public const string CartPictureModelKey = "Nop.pres.cart.picture-{0}-{1}-{2}-{3}-{4}-{5}";

        /// <summary>
        /// {0} store id, {1} cart requires shipping
        /// </summary>
        public const string CheckoutAttributesExistKey = "Nop.pres.checkoutattributes.exist-{0}-{1}";

        /// <summary>
        /// {0} picture id, {1} secured connection, {2} store id
        /// </summary>
        public const string ProductAttributeImageSquarePictureModelKey = "Nop.pres.productattribute.imagesquare.picture-{0}-{1}-{2}";
    }
}
