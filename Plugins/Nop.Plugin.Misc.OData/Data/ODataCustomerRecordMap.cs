using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nop.Data.Mapping;
using Nop.Plugin.Misc.OData.Domain;

namespace Nop.Plugin.Misc.OData.Data
{
    /// <summary>
    /// Maps ODataCustomerRecord to the ODataCustomers table with Id as key; PrivateKey is still
    /// mapped by EF convention.
    /// </summary>
    public  class ODataCustomerRecordMap : NopEntityTypeConfiguration<ODataCustomerRecord>
    {
        public override void Configure(EntityTypeBuilder<ODataCustomerRecord> builder)
        {
            builder.ToTable("ODataCustomers");
            builder.HasKey(x => x.Id);
            builder.Property(x => x.UserName);
            builder.Property(x => x.Password);
            base.Configure(builder);
        }
    }
}
