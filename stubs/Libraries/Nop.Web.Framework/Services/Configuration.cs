// Stand-in for the host's setting service: settings are rows of the Setting table, "class.property" keys.
using System;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Data;
using Nop.Core.Domain.Configuration;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        T LoadSetting<T>(int storeId = 0) where T : ISettings, new();

        ISettings LoadSetting(Type type, int storeId = 0);

        void SaveSetting<T>(T settings, int storeId = 0) where T : ISettings, new();

        T GetSettingByKey<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

        void SetSetting<T>(string key, T value, int storeId = 0, bool clearCache = true);

        void DeleteSetting<T>() where T : ISettings, new();

        void SaveSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();

        void DeleteSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

        bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

        void ClearCache();
    }

    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository)
        {
            _settingRepository = settingRepository;
        }

        private static PropertyInfo[] SettingProperties(Type type)
        {
            return type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).ToArray();
        }

        private Setting Find(string key, int storeId)
        {
            key = key.Trim().ToLowerInvariant();
            return _settingRepository.Table.FirstOrDefault(s => s.Name == key && s.StoreId == storeId);
        }

        public virtual T LoadSetting<T>(int storeId = 0) where T : ISettings, new()
        {
            return (T)LoadSetting(typeof(T), storeId);
        }

        public virtual ISettings LoadSetting(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in SettingProperties(type))
            {
                var setting = Find(type.Name + "." + property.Name, storeId) ?? (storeId > 0 ? Find(type.Name + "." + property.Name, 0) : null);
                if (setting == null)
                    continue;
                try { property.SetValue(settings, CommonHelper.To(setting.Value, property.PropertyType)); }
                catch (Exception) { }
            }
            return (ISettings)settings;
        }

        /// <summary>
        /// Every readable and writable property is saved, however its type turns to text, while the
        /// host's service skips properties whose type converter cannot convert from a string.
        /// </summary>
        public virtual void SaveSetting<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in SettingProperties(typeof(T)))
                SetSetting(typeof(T).Name + "." + property.Name, property.GetValue(settings), storeId);
        }

        public virtual T GetSettingByKey<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = Find(key, storeId) ?? (loadSharedValueIfNotFound && storeId > 0 ? Find(key, 0) : null);
            return setting == null ? defaultValue : CommonHelper.To<T>(setting.Value);
        }

        public virtual void SetSetting<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            //lists are kept comma-separated
            var text = value == null ? "" : value is IEnumerable list && !(value is string)
                ? string.Join(",", list.Cast<object>().Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)))
                : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            var setting = Find(key, storeId);
            if (setting != null)
            {
                setting.Value = text;
                _settingRepository.Update(setting);
            }
            else
                _settingRepository.Insert(new Setting { Name = key.Trim().ToLowerInvariant(), Value = text, StoreId = storeId });
        }

        /// <summary>
        /// Removes every row whose name starts with the lower-cased type name and a dot, even keys
        /// that match no property of T; the host's service deletes only the keys built from T's own
        /// properties.
        /// </summary>
        public virtual void DeleteSetting<T>() where T : ISettings, new()
        {
            var prefix = (typeof(T).Name + ".").ToLowerInvariant();
            _settingRepository.Delete(_settingRepository.Table.Where(s => s.Name.StartsWith(prefix)).ToList());
        }

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
        {
            if (!(keySelector.Body is MemberExpression member) || !(member.Member is PropertyInfo))
                throw new ArgumentException($"Expression '{keySelector}' does not name a property.");
            return typeof(T).Name + "." + member.Member.Name;
        }

        public virtual void SaveSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            SetSetting(GetKey(keySelector), keySelector.Compile()(settings), storeId, clearCache);
        }

        public virtual void DeleteSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var setting = Find(GetKey(keySelector), storeId);
            if (setting != null)
                _settingRepository.Delete(setting);
        }

        public virtual bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            return Find(GetKey(keySelector), storeId) != null;
        }

        //settings are read from the table each time: no cache to clear
        public virtual void ClearCache()
        {
        }
    }
}
