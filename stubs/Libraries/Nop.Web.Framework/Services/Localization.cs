// Stand-in for the host's localization service: resources are rows of LocaleStringResource.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Linq;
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

        void ImportResourcesFromXml(Language language, StreamReader xmlStreamReader);

        string GetLocalized<TEntity>(TEntity entity, Expression<Func<TEntity, string>> keySelector) where TEntity : BaseEntity;
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _lsrRepository;
        private readonly IRepository<Language> _languageRepository;
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
        private readonly IWorkContext _workContext;

        public LocalizationService(IRepository<LocaleStringResource> lsrRepository, IRepository<Language> languageRepository,
            IRepository<LocalizedProperty> localizedPropertyRepository, IWorkContext workContext)
        {
            _localizedPropertyRepository = localizedPropertyRepository;
            _lsrRepository = lsrRepository;
            _languageRepository = languageRepository;
            _workContext = workContext;
        }

        /// <summary>
        /// With no working language this stub looks up language 0, unlike nopCommerce, which
        /// returns an empty string without any lookup.
        /// </summary>
        public virtual string GetResource(string resourceKey)
        {
            return GetResource(resourceKey, _workContext.WorkingLanguage?.Id ?? 0);
        }

        /// <summary>
        /// logIfNotFound is ignored: a missing resource is never logged here, unlike nopCommerce,
        /// which logs a warning for it when the flag is true.
        /// </summary>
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

        /// <summary>
        /// Imports every LocaleResource element (Name attribute, Value element) of the XML for the language
        /// </summary>
        public virtual void ImportResourcesFromXml(Language language, StreamReader xmlStreamReader)
        {
            var resources = XDocument.Load(xmlStreamReader).Descendants("LocaleResource")
                .Select(e => (Name: ((string)e.Attribute("Name"))?.Trim().ToLowerInvariant(), Value: (string)e.Element("Value") ?? string.Empty))
                .Where(r => !string.IsNullOrEmpty(r.Name)).GroupBy(r => r.Name).Select(g => g.Last()).ToList();
            var existing = _lsrRepository.Table.Where(r => r.LanguageId == language.Id).ToList();
            var inserts = new List<LocaleStringResource>();
            foreach (var (name, value) in resources)
            {
                var resource = existing.FirstOrDefault(r => r.ResourceName == name);
                if (resource == null)
                    inserts.Add(new LocaleStringResource { LanguageId = language.Id, ResourceName = name, ResourceValue = value });
                else
                {
                    resource.ResourceValue = value;
                    _lsrRepository.Update(resource);
                }
            }
            _lsrRepository.Insert(inserts);
        }

        /// <summary>
        /// The entity's localized value of the property for the working language, else the property's own value
        /// </summary>
        public virtual string GetLocalized<TEntity>(TEntity entity, Expression<Func<TEntity, string>> keySelector) where TEntity : BaseEntity
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));
            if (!(keySelector.Body is MemberExpression member) || !(member.Member is PropertyInfo))
                throw new ArgumentException($"Expression '{keySelector}' does not name a property.");
            var language = _workContext.WorkingLanguage?.Id ?? 0;
            var keyGroup = entity.GetType().Name;
            var key = member.Member.Name;
            // The lookup runs whatever the number of published languages, unlike nopCommerce,
            // whose GetLocalized by default returns the property's own value when fewer than two
            // languages are published.
            var localized = _localizedPropertyRepository.Table
                .Where(p => p.EntityId == entity.Id && p.LanguageId == language && p.LocaleKeyGroup == keyGroup && p.LocaleKey == key)
                .Select(p => p.LocaleValue).FirstOrDefault();
            return !string.IsNullOrEmpty(localized) ? localized : keySelector.Compile()(entity);
        }
    }

    public interface ILanguageService
    {
        IList<Language> GetAllLanguages();
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository)
        {
            _languageRepository = languageRepository;
        }

        public virtual IList<Language> GetAllLanguages()
        {
            return _languageRepository.Table.Where(l => l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToList();
        }
    }
}
