using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nop.Data.Mapping;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Data.Mapping
{
    /// <summary>
    /// Represents a bundle master mapping configuration
    /// </summary>
    public class BundleMasterMap : NopEntityTypeConfiguration<BundleMaster>
    {
        #region Methods

        /// <summary>
        /// Configures the entity
        /// </summary>
        /// <param name="builder">The builder to be used to configure the entity</param>
        public override void Configure(EntityTypeBuilder<BundleMaster> builder)
        {
            // The table is named after the entity class, which must match the name Uninstall
            // drops.
            builder.ToTable(nameof(BundleMaster));
            builder.HasKey(mapping => mapping.Id);
        }

        #endregion
    }
}
