// Stand-in for the host's admin entity-to-model mapping: copies the properties that entity and model share by name and type.
using System;
using System.Linq;
using Nop.Core;
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    public static class MappingExtensions
    {
        public static TModel ToModel<TModel>(this BaseEntity entity) where TModel : BaseNopEntityModel, new()
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));
            var model = new TModel();
            foreach (var target in typeof(TModel).GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                var source = entity.GetType().GetProperty(target.Name);
                if (source != null && source.CanRead && target.PropertyType.IsAssignableFrom(source.PropertyType))
                    target.SetValue(model, source.GetValue(entity));
            }
            return model;
        }
    }
}
