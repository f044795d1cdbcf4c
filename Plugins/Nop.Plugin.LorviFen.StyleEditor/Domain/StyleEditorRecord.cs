/*
 * The entity stored in the plugin's table; Id comes from BaseEntity, and each row holds a file
 * path, a version number, the file's text and a creation time.
 */
using System;
using Nop.Core;

namespace Nop.Plugin.LorviFen.StyleEditor.Domain
{
    #region StyleEditorRecord
    public class StyleEditorRecord : BaseEntity
    {
        public virtual string FilePath { get; set; }
        public virtual int VersionNumber { get; set; }
        public virtual string FileContent { get; set; }
        public virtual DateTime CreatedDate { get; set; }
    }
    #endregion
}
