/*
 * View models. StyleEditorModel mirrors StyleEditorRecord but keeps CreatedDate as a string. The
 * ZTree classes describe tree nodes through a name, open and parent flags, and a nested children
 * array.
 */
namespace Nop.Plugin.LorviFen.StyleEditor.Models
{
    public class StyleEditorModel
    {
        public int Id { get; set; }
        public string FilePath { get; set; }
        public int VersionNumber { get; set; }
        public string FileContent { get; set; }
        public string CreatedDate { get; set; }
    }
    public class ZTreeAttributeModel
    {

        public string id;
        public bool selected ;
    }
    public class ZTreeModel
    {
        public string name { get; set; }
        public string FolderPath { get; set; }
        public bool open { get; set; }
        public bool isParent { get; set; }
        /// <summary>
        /// A public field rather than a property; it holds the child nodes recursively.
        /// </summary>
        public ZTreeModel[] children;
    }
}
