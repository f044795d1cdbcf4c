// Stand-in for the host's localization service: resources are rows of LocaleStringResource.
using System.Linq;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Localization;

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        string GetResource(string resourceKey);

        string GetResource(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);

        void AddOrUpdatePluginLocaleResource(string resourceName, string resourceValue, string languageCulture = null);

        void DeletePluginLocaleResource(string resourceName);
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _lsrRepository;
        private readonly IRepository<Language> _languageRepository;
        private readonly IWorkContext _workContext;

        public LocalizationService(IRepository<LocaleStringResource> lsrRepository, IRepository<Language> languageRepository, IWorkContext workContext)
        {
            _lsrRepository = lsrRepository;
            _languageRepository = languageRepository;
            _workContext = workContext;
        }

        public virtual string GetResource(string resourceKey)
        {
            return GetResource(resourceKey, _workContext.WorkingLanguage?.Id ?? 0);
        }

        public virtual string GetResource(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            var key = (resourceKey ?? "").Trim().ToLowerInvariant();
            var value = _lsrRepository.Table.Where(r => r.LanguageId == languageId && r.ResourceName == key)
                .Select(r => r.ResourceValue).FirstOrDefault();
            if (value != null)
                return value;
            if (!string.IsNullOrEmpty(defaultValue))
                return defaultValue;
            return returnEmptyIfNotFound ? string.Empty : resourceKey;
        }

        public virtual void AddOrUpdatePluginLocaleResource(string resourceName, string resourceValue, string languageCulture = null)
        {
            var key = resourceName.Trim().ToLowerInvariant();
            foreach (var language in _languageRepository.Table.ToList().Where(l => languageCulture == null || l.LanguageCulture == languageCulture))
            {
                var resource = _lsrRepository.Table.FirstOrDefault(r => r.LanguageId == language.Id && r.ResourceName == key);
                if (resource == null)
                    _lsrRepository.Insert(new LocaleStringResource { LanguageId = language.Id, ResourceName = key, ResourceValue = resourceValue });
                else
                {
                    resource.ResourceValue = resourceValue;
                    _lsrRepository.Update(resource);
                }
            }
        }

        public virtual void DeletePluginLocaleResource(string resourceName)
        {
            var key = resourceName.Trim().ToLowerInvariant();
            _lsrRepository.Delete(_lsrRepository.Table.Where(r => r.ResourceName == key).ToList());
        }
    }
}
