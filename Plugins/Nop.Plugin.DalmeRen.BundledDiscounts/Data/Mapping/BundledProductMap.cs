using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nop.Data.Mapping;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Data.Mapping
{
    /// <summary>
    /// Represents a bundled product mapping configuration
    /// </summary>
    public class BundledProductMap : NopEntityTypeConfiguration<BundledProductMapping>
    {
        #region Methods

        /// <summary>
        /// Configures the entity
        /// </summary>
        /// <param name="builder">The builder to be used to configure the entity</param>
        public override void Configure(EntityTypeBuilder<BundledProductMapping> builder)
        {
            // The table name comes from the class name and must stay in step with the nameof used
            // in Uninstall.
            builder.ToTable(nameof(BundledProductMapping));
            builder.HasKey(mapping => mapping.Id);
        }

        #endregion
    }
}
