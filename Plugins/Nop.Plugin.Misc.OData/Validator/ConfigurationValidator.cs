/*
 * Checks that SecretKey is at least 16 characters, with a localized error message. A 16-character
 * secret gives at least 16 UTF-8 bytes, and a failure leaves ModelState invalid so Configure does
 * not save.
 */
using FluentValidation;
using Nop.Plugin.Misc.OData.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Misc.OData.Validator
{
    public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
    {
        public ConfigurationValidator(ILocalizationService localizationService) 
        {
            RuleFor(x => x.SecretKey).MinimumLength(16).WithMessage(localizationService.GetResource("Nop.Plugin.Misc.OData.SecretKey.Min"));
        }
    }
}
