/*
 * Validates the bundle management model, rejecting any Discount below 1 with a localized message
 * that is looked up once, when the validator is constructed.
 */
using FluentValidation;
using Nop.Plugin.DalmeRen.BundledDiscounts.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Validators
{
    public class ManageBundlesModelValidator : BaseNopValidator<ManageBundlesModel>
    {
        public ManageBundlesModelValidator(ILocalizationService localizationService)
        {
            // Zero fails as well as negative values, so 1 is the smallest accepted Discount.
            RuleFor(x => x.Discount)
                .GreaterThanOrEqualTo(1)
                .WithMessage(localizationService.GetResource("Plugins.DalmeRen.BundledDiscounts.Validators.NegativeDiscountValue"));
        }
    }
}
