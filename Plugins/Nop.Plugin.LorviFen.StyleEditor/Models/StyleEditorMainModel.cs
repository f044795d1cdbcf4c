/*
 * The form model for the editor page. It carries the edited text, a folder path and a list of
 * saved versions.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Nop.Plugin.LorviFen.StyleEditor.Models
{
    public  class StyleEditorMainModel
    {
        /// <summary>
        /// Required makes model state invalid when the text is missing or empty;
        /// ModelStateExtensions.AllErrors can list that error.
        /// </summary>
        [DataType(DataType.MultilineText)]
        [Required]
        public string FileContant { get; set; }
        public string FolderPath { get; set; }
        public List<StyleEditorModel> StyleEditors { get; set; } 
     }
    
}
