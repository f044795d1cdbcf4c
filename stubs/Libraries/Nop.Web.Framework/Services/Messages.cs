// Stand-in for the host's notification service: messages kept in TempData until the next page shows them.
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }

        public string Message { get; set; }
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
    }

    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "NopNotifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        protected virtual void PrepareTempData(NotifyType type, string message)
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var messages = tempData.ContainsKey(TempDataKey)
                ? JsonConvert.DeserializeObject<List<NotifyData>>(tempData[TempDataKey].ToString())
                : new List<NotifyData>();
            messages.Add(new NotifyData { Type = type, Message = message });
            tempData[TempDataKey] = JsonConvert.SerializeObject(messages);
        }

        /// <summary>
        /// encode is dropped: the stored NotifyData carries no encode flag, unlike nopCommerce,
        /// whose NotifyData keeps it for the page that shows the message.
        /// </summary>
        public virtual void SuccessNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Success, message);
    }
}
