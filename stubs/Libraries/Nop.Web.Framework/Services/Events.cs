// Stand-in for the host's events, widget plug-ins, generic attributes and activity log: written from the plug-ins' callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Logging;
using Nop.Services.Logging;

namespace Nop.Core.Events
{
    /// <summary>
    /// Published after an entity is inserted
    /// </summary>
    public class EntityInsertedEvent<T> where T : BaseEntity
    {
        public EntityInsertedEvent(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Nop.Services.Events
{
    /// <summary>
    /// An event handler; the host registers every implementation it finds
    /// </summary>
    public interface IConsumer<T>
    {
        void HandleEvent(T eventMessage);
    }

    public interface IEventPublisher
    {
        void Publish<TEvent>(TEvent @event);
    }

    /// <summary>
    /// Hands the event to every registered consumer of its type; a failing consumer is logged and the others still run
    /// </summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public virtual void Publish<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>().ToList())
            {
                try
                {
                    consumer.HandleEvent(@event);
                }
                catch (Exception exception)
                {
                    _serviceProvider.GetService<ILogger>()?.Error(exception.Message, exception);
                }
            }
        }
    }
}

namespace Nop.Services.Cms
{
    /// <summary>
    /// A plug-in that renders a view component in widget zones; shown while its system name is in WidgetSettings.ActiveWidgetSystemNames
    /// </summary>
    public interface IWidgetPlugin : Nop.Services.Plugins.IPlugin
    {
        IList<string> GetWidgetZones();

        string GetWidgetViewComponentName(string widgetZone);

        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Discounts
{
    /// <summary>
    /// A discount applied to a price; the stand-in applies none
    /// </summary>
    public class DiscountForCaching
    {
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        TPropType GetAttribute<TPropType>(BaseEntity entity, string key, int storeId = 0);
    }

    /// <summary>
    /// Values kept per entity (key group = entity type name), key and store
    /// </summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        public virtual TPropType GetAttribute<TPropType>(BaseEntity entity, string key, int storeId = 0)
        {
            if (entity == null)
                return default;
            var keyGroup = entity.GetType().Name;
            var value = _genericAttributeRepository.Table
                .Where(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId)
                .Select(a => a.Value).FirstOrDefault();
            return string.IsNullOrEmpty(value) ? default : CommonHelper.To<TPropType>(value);
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ICustomerActivityService
    {
        ActivityLog InsertActivity(string systemKeyword, string comment, BaseEntity entity = null);
    }

    public class CustomerActivityService : ICustomerActivityService
    {
        private readonly IRepository<ActivityLog> _activityLogRepository;
        private readonly IWorkContext _workContext;

        public CustomerActivityService(IRepository<ActivityLog> activityLogRepository, IWorkContext workContext)
        {
            _activityLogRepository = activityLogRepository;
            _workContext = workContext;
        }

        public virtual ActivityLog InsertActivity(string systemKeyword, string comment, BaseEntity entity = null)
        {
            var log = new ActivityLog
            {
                SystemKeyword = systemKeyword, Comment = comment, EntityId = entity?.Id, EntityName = entity?.GetType().Name,
                CustomerId = _workContext.CurrentCustomer?.Id ?? 0, CreatedOnUtc = DateTime.UtcNow
            };
            _activityLogRepository.Insert(log);
            return log;
        }
    }
}
