/*
 * Maps StyleEditorRecord to a table named after its class, with Id as the primary key;
 * StyleEditorContext applies this map, and Uninstall drops the same table name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nop.Data.Mapping;
using Nop.Plugin.LorviFen.StyleEditor.Domain;

namespace Nop.Plugin.LorviFen.StyleEditor.Data
{
    #region StyleEditorRecordMap
    public class StyleEditorRecordMap : NopEntityTypeConfiguration<StyleEditorRecord>
    {
        public override void Configure(EntityTypeBuilder<StyleEditorRecord> builder)
        {
            #region Relations
            // Using nameof ties the table name to the class name, which Uninstall depends on to
            // find the table it drops.
            builder.ToTable(nameof(StyleEditorRecord));
            builder.HasKey(record => record.Id);
            #endregion
        }
    }
    #endregion
}
