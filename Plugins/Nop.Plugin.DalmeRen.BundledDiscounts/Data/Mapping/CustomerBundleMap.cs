using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nop.Data.Mapping;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Data.Mapping
{
    /// <summary>
    /// Represents a customer bundle mapping configuration
    /// </summary>
    public class CustomerBundleMap : NopEntityTypeConfiguration<CustomerBundleMapping>
    {
        #region Methods

        /// <summary>
        /// Configures the entity
        /// </summary>
        /// <param name="builder">The builder to be used to configure the entity</param>
        public override void Configure(EntityTypeBuilder<CustomerBundleMapping> builder)
        {
            // The table is named after the entity class; Uninstall drops it by the same nameof, so
            // renaming the class renames both.
            builder.ToTable(nameof(CustomerBundleMapping));
            builder.HasKey(pr => pr.Id);
        }

        #endregion
    }
}
