/*
 * Lets an admin browse and edit CSS files under the install root or the working theme's folder,
 * keeping a version history of each file in a repository. The constructor derives the root, web,
 * plugin and theme folders from the application base directory, and every path check and stored
 * history key depends on them. The tree endpoints return nodes whose FolderPath the client then
 * sends to GetFileContant and SaveFileContent. A save first stores the file's current disk text as
 * a new version and trims the history, then overwrites the file and, for plugin sources, the built
 * copy found through the plugin project's output path. The version endpoints read or delete
 * snapshots by id or by path key.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Data;
using Nop.Plugin.LorviFen.StyleEditor.Domain;
using Nop.Plugin.LorviFen.StyleEditor.Models;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Themes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Nop.Plugin.LorviFen.StyleEditor.Controllers
{
    [AuthorizeAdmin]
    [Area(AreaNames.Admin)]
    public class StyleEditorController : BasePluginController
    {
        #region Fields

        private readonly IRepository<StyleEditorRecord> _styleEditorRecordsRepository;
        private readonly IThemeContext _themeContext;


        /// <summary>
        /// Set once in the constructor and never changed; the allowed-folder checks and the "src/"
        /// history keys are only consistent while these match the running install.
        /// </summary>
        private readonly string _projectMainPath;
        private readonly string _projectNopWebPath;
        private readonly string _projectPluginPath;
        private readonly string _projectThemePath;

        #endregion

        #region Ctor


        public StyleEditorController(IThemeContext themeContext,
            IRepository<StyleEditorRecord> styleEditorRecordsRepository)
        {
            this._themeContext = themeContext;
            this._styleEditorRecordsRepository = styleEditorRecordsRepository;

            // The install root is everything before the first "Presentation" in the base
            // directory; a base directory without that word leaves the whole path as the root.
            _projectMainPath = AppDomain.CurrentDomain.BaseDirectory.Split("Presentation")[0];
            // The web project folder is the base directory cut at the first "bin", e.g.
            // "/shop/src/Presentation/Nop.Web/bin/Debug/" gives "/shop/src/Presentation/Nop.Web/".
            _projectNopWebPath = AppDomain.CurrentDomain.BaseDirectory.Split("bin")[0];

            // With root "/shop/src/" this gives "/shop/src/Plugins/", and with web folder
            // "/shop/src/Presentation/Nop.Web/" the theme path is
            // "/shop/src/Presentation/Nop.Web/Themes/".
            _projectPluginPath = _projectMainPath + "Plugins" + Path.DirectorySeparatorChar;
            _projectThemePath = _projectNopWebPath + "Themes" + Path.DirectorySeparatorChar;
        }

        #endregion

        #region Method
        /// <summary>
        /// The view starts with an empty model; the tree and file data arrive later through the
        /// JSON actions below.
        /// </summary>
        public ActionResult Index()
        {
            var model = new StyleEditorMainModel();
            return View("~/Plugins/LorviFen.StyleEditor/Views/StyleEditor/Index.cshtml", model);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult SaveFileContent(StyleEditorMainModel model)
        {
            // Any failure, including a path outside the allowed folders, gives an error status; the
            // response still carries the version list for the path.
            try
            {
                // The check runs before any read, insert or write, so a rejected path leaves both
                // the file and the version table untouched.
                if (!IsEditableStyleFile(model.FolderPath))
                    throw new UnauthorizedAccessException();

                // Stored paths replace the install-root prefix with "src/", so history lookups
                // only match when FolderPath starts with the same root the constructor derived.
                var lastVersion = _styleEditorRecordsRepository.Table.Where(x => x.FilePath == (model.FolderPath.Replace(_projectMainPath, "src" + Path.DirectorySeparatorChar))).OrderByDescending(x => x.Id).FirstOrDefault();

                StyleEditorRecord record = new StyleEditorRecord();
                // The number continues from the newest record, e.g. a newest version of 7 makes
                // this save 8; it keeps rising even after older records are trimmed.
                int versionNumber = 1;

                if (lastVersion != null)
                {
                    versionNumber = lastVersion.VersionNumber + 1;
                }

                // The snapshot is the text on disk before this save, not the new text; a missing
                // file throws here, so nothing is stored or written.
                record.FileContent = System.IO.File.ReadAllText(model.FolderPath);
                record.FilePath = model.FolderPath.Replace(_projectMainPath, "src" + Path.DirectorySeparatorChar);

                // Resolved before the insert, so a failure while locating a plugin's project or
                // output path aborts the save with no new version recorded.
                string pathToUpdateFile = GetPathToUpdateFile(model.FolderPath);

                record.VersionNumber = versionNumber;
                record.CreatedDate = DateTime.Now;
                _styleEditorRecordsRepository.Insert(record);

                var versions = _styleEditorRecordsRepository.Table.Where(x => x.FilePath == (model.FolderPath.Replace(_projectMainPath, "src" + Path.DirectorySeparatorChar))).OrderByDescending(x => x.Id).ToList();

                //Max Save 10 versions of source code for each file
                if (versions.Count > 10)
                {
                    // Records are ordered newest first by Id, so Skip(10) picks everything past
                    // the newest ten; with 11 records only the oldest is deleted.
                    versions = _styleEditorRecordsRepository.Table.Where(x => x.FilePath == (model.FolderPath.Replace(_projectMainPath, "src" + Path.DirectorySeparatorChar))).OrderByDescending(x => x.Id).Skip(10).ToList();
                    _styleEditorRecordsRepository.Delete(versions);
                }

                //Update Source File Content
                System.IO.File.WriteAllText(model.FolderPath, model.FileContant);

                //Update Output File Content
                if (!string.IsNullOrWhiteSpace(pathToUpdateFile))
                {
                    System.IO.File.WriteAllText(pathToUpdateFile, model.FileContant);
                }
            }
            catch (Exception exception)
            {
                // The status is set but the method still falls through to build the usual JSON
                // body.
                Response.StatusCode = exception is UnauthorizedAccessException ? StatusCodes.Status403Forbidden : StatusCodes.Status500InternalServerError;
            }

            // Lists every stored version for the path key with contents left empty;
            // BindVersionFileContant fetches one version's text by Id.
            model.StyleEditors = _styleEditorRecordsRepository.Table.Where(x => x.FilePath == (model.FolderPath.Replace(_projectMainPath, "src" + Path.DirectorySeparatorChar))).ToList().Select(x => new StyleEditorModel
            {
                Id = x.Id,
                FileContent = "",
                FilePath = x.FilePath,
                CreatedDate = x.CreatedDate.ToString("MM/dd/yyyy hh:mm tt"),
                VersionNumber = x.VersionNumber
            }).ToList();

            return Json(model);
        }
        /// <summary>
        /// Returns one expandable root node for the working theme's folder; its contents come from
        /// GetChildNode.
        /// </summary>
        [HttpGet]
        public JsonResult GetParentNode()
        {
            string path = _projectThemePath + _themeContext.WorkingThemeName + Path.DirectorySeparatorChar;

            List<ZTreeModel> zTree = new List<ZTreeModel>();
            var zTreeModel = new ZTreeModel();
            zTreeModel.name = _themeContext.WorkingThemeName;
            zTreeModel.open = false;
            zTreeModel.FolderPath = path;
            zTreeModel.children = null;
            zTreeModel.isParent = true;
            zTree.Add(zTreeModel);

            return Json(zTree);
        }
        /// <summary>
        /// Maps a plugin source file to the same relative location in that plugin's build output.
        /// With root "/shop/src/" and "/shop/src/Plugins/P/Content/a.css", the parts are
        /// ["Plugins","P","Content","a.css"], pluginName is "P", and "/shop/src/Plugins/P/" is
        /// replaced by P's output folder. Null or non-plugin paths give "", which the caller treats
        /// as no copy to update.
        /// </summary>
        public string GetPathToUpdateFile(string currentFilePath)
        {
            if (currentFilePath != null)
            {
                // Only files under a plugin's source folder have a built copy.
                if (currentFilePath.Contains(Path.DirectorySeparatorChar + "src" + Path.DirectorySeparatorChar + "Plugins"))
                {
                    string replaceMainPath = currentFilePath.Replace(_projectMainPath, "");
                    string[] splitPath = replaceMainPath.Split(new string[] { Path.DirectorySeparatorChar.ToString() }, StringSplitOptions.None);
                    // After removing the root, the path starts "Plugins/<name>/...", so index 1
                    // is the plugin folder name.
                    string pluginName = splitPath[1];

                    // Takes the first .csproj directly in the plugin folder; subfolders are not
                    // searched.
                    string fileName = Directory.GetFiles(_projectPluginPath + pluginName, "*.csproj", SearchOption.TopDirectoryOnly).FirstOrDefault();

                    string nopWebApplicationPath = FindApplicationOutPutPath(fileName);

                    string newPath = currentFilePath.Replace(_projectPluginPath + pluginName + Path.DirectorySeparatorChar, nopWebApplicationPath);

                    return newPath;
                }
                else
                    return "";
            }
            else
                return "";


        }
        /// <summary>
        /// Takes OutputPath from a CSProj built on the plugin's project file.
        /// </summary>
        public string FindApplicationOutPutPath(string pluginProjectFilePath)
        {
            var csproj = new CreateMSBuildProject.CSProj(pluginProjectFilePath);

            var outputPath = csproj.OutputPath;

            // A relative output path of the form "../../Presentation/Nop.Web" is turned into an
            // absolute path under the install root; other forms are returned with the platform
            // separator but otherwise unchanged.
            var path = outputPath.Replace('\\', Path.DirectorySeparatorChar).Replace(Path.Combine("..", "..", "Presentation", "Nop.Web"), _projectMainPath + Path.Combine("Presentation", "Nop.Web"));

            return path;
        }
        /// <summary>
        /// Returns one expandable root node named "src" pointing at the install root, in the same
        /// shape as the theme root node.
        /// </summary>
        [HttpGet]
        public JsonResult GetParentNodeChecked()
        {
            List<ZTreeModel> zTree = new List<ZTreeModel>();
            var zTreeModel = new ZTreeModel();
            zTreeModel.name = "src";
            zTreeModel.open = false;
            zTreeModel.FolderPath = _projectMainPath;
            zTreeModel.children = null;
            zTreeModel.isParent = true;
            zTree.Add(zTreeModel);

            return Json(zTree);
        }
        /// <summary>
        /// Lists one level of a folder. Subfolders appear only when their own name contains one of
        /// the listed words in any case, e.g. "Presentation" is shown and "Libraries" is hidden.
        /// </summary>
        [HttpGet]
        public JsonResult GetChildNode(string folderPath)
        {
            // A disallowed path returns an empty list without touching the file system.
            if (!IsWithinAllowedFolders(folderPath))
                return Json(new List<ZTreeModel>());

            string[] directories = Directory.GetDirectories(folderPath);
            // This keeps names ending exactly in .css, .cshtml or .js; the later ".css" test drops
            // the .cshtml and .js ones, since ".cshtml" does not contain ".css".
            string[] files = Directory.GetFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly).Where(x => x.EndsWith(".css") || x.EndsWith(".cshtml") || x.EndsWith(".js")).ToArray();


            List<ZTreeModel> zTree = new List<ZTreeModel>();

            foreach (var item in directories)
            {
                string[] lastFolder = item.Split(Path.DirectorySeparatorChar);

                if (lastFolder.Last().ToLower().Contains("content") || lastFolder.Last().ToLower().Contains("presentation") || lastFolder.Last().ToLower().Contains("nop.web") || lastFolder.Last().ToLower().Contains("wwwroot") || lastFolder.Last().ToLower().Contains("css") || lastFolder.Last().ToLower().Contains("admin"))
                {
                    var zTreeModel = new ZTreeModel();
                    zTreeModel.name = Path.GetFileName(item);
                    zTreeModel.FolderPath = item;
                    zTreeModel.open = false;
                    zTreeModel.children = null;
                    zTreeModel.isParent = true;

                    zTree.Add(zTreeModel);
                }
            }

            foreach (var item in files)
            {
                if (item.ToLower().Contains(".css"))
                {
                    var zTreeModel = new ZTreeModel();
                    zTreeModel.name = Path.GetFileName(item);
                    zTreeModel.FolderPath = item;
                    zTreeModel.open = false;
                    zTreeModel.children = null;
                    zTreeModel.isParent = false;

                    zTree.Add(zTreeModel);
                }
            }
            return Json(zTree);
        }
        /// <summary>
        /// The file text and absolute path are filled only for an existing CSS file in an allowed
        /// folder, but the version list for the path key is returned in every case.
        /// </summary>
        [HttpGet]
        public JsonResult GetFileContant(string folderPath)
        {
            StyleEditorMainModel model = new StyleEditorMainModel();

            if (IsEditableStyleFile(folderPath) && System.IO.File.Exists(folderPath))
            {
                model.FileContant = System.IO.File.ReadAllText(folderPath);
                model.FolderPath = folderPath;
            }
            model.StyleEditors = _styleEditorRecordsRepository.Table.Where(x => x.FilePath == (folderPath.Replace(_projectMainPath, "src" + Path.DirectorySeparatorChar))).ToList().Select(x => new StyleEditorModel
            {
                Id = x.Id,
                FileContent = "",
                FilePath = x.FilePath,
                CreatedDate = x.CreatedDate.ToString("MM/dd/yyyy hh:mm tt"),
                VersionNumber = x.VersionNumber
            }).ToList();
            return Json(model);
        }
        /// <summary>
        /// Returns a stored snapshot; FolderPath holds the stored "src/" key, not the absolute disk
        /// path the other actions expect.
        /// </summary>
        [HttpPost]
        public JsonResult BindVersionFileContant(int id)
        {
            StyleEditorMainModel model = new StyleEditorMainModel();
            var version = _styleEditorRecordsRepository.GetById(id);

            if (version != null)
            {
                model.FileContant = version.FileContent;
                model.FolderPath = version.FilePath;
            }

            return Json(model);
        }
        /// <summary>
        /// Deletes the version history of every file, not only the one open in the editor.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult ClearAllVersions()
        {
            var versions = _styleEditorRecordsRepository.Table.ToList();
            _styleEditorRecordsRepository.Delete(versions);

            return Json("");
        }
        /// <summary>
        /// Converts the path to a key the same way as a save, so only records stored under exactly
        /// that key are removed.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult ClearAllVersionsAForCurrentFile(string folderPath)
        {
            var versions = _styleEditorRecordsRepository.Table.Where(x => x.FilePath == (folderPath.Replace(_projectMainPath, "src" + Path.DirectorySeparatorChar))).ToList();
            _styleEditorRecordsRepository.Delete(versions);

            return Json("");
        }
        /// <summary>
        /// Needs an allowed folder plus a .css extension in any case: "site.CSS" passes,
        /// "site.css.bak" does not.
        /// </summary>
        private bool IsEditableStyleFile(string path)
        {
            return IsWithinAllowedFolders(path)
                && string.Equals(Path.GetExtension(path), ".css", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The path is made absolute first, so "../" segments are collapsed before the prefix test;
        /// a path GetFullPath rejects counts as not allowed.
        /// </summary>
        private bool IsWithinAllowedFolders(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                return false;
            }

            // A path under either the install root or the theme folder passes.
            return IsUnderFolder(fullPath, _projectMainPath) || IsUnderFolder(fullPath, _projectThemePath);
        }
        /// <summary>
        /// The base gets a trailing separator so "/shop/src2/x" does not match base "/shop/src".
        /// The second test accepts the base folder itself written without the separator. Both
        /// comparisons ignore case.
        /// </summary>
        private static bool IsUnderFolder(string fullPath, string baseFolder)
        {
            if (string.IsNullOrEmpty(baseFolder))
                return false;

            string separator = Path.DirectorySeparatorChar.ToString();
            string baseFull = Path.GetFullPath(baseFolder);
            if (!baseFull.EndsWith(separator))
                baseFull += separator;

            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fullPath + separator, baseFull, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}
