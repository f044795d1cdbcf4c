using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Nop.Plugins.Tests
{
    /// <summary>
    /// The style editor's jobs: its page and trees, reading, saving with versions, restore and clear, refusals
    /// </summary>
    public class StyleEditorTests
    {
        private const string Url = "/Admin/StyleEditor/";

        [Fact]
        public async Task PageLoadsAndTreesOpenToTheStylesheet()
        {
            var (host, admin, token, tree) = await Open();
            using (host) using (tree)
            {
                var page = await admin.GetStringAsync("/Admin/StyleEditor");
                Assert.Contains("<textarea id=\"file-content\"", page);
                Assert.NotEmpty(HostFactory.Token(page));

                var theme = (await Get(admin, "GetParentNode")).EnumerateArray().Single();
                Assert.Equal("DefaultClean", theme.GetProperty("name").GetString());
                Assert.Equal(tree.Theme, theme.GetProperty("FolderPath").GetString());
                var content = await Child(admin, theme, "Content");
                var css = await Child(admin, content, "css");
                var styles = await Child(admin, css, "styles.css");
                Assert.False(styles.GetProperty("isParent").GetBoolean());
                Assert.Equal(tree.Styles, styles.GetProperty("FolderPath").GetString());

                var src = (await Get(admin, "GetParentNodeChecked")).EnumerateArray().Single();
                Assert.Equal("src", src.GetProperty("name").GetString());
                Assert.Equal(tree.Top, src.GetProperty("FolderPath").GetString());
                await Child(admin, await Child(admin, src, "Presentation"), "Nop.Web");
            }
        }

        [Fact]
        public async Task ReadsStylesheetWithEmptyVersionList()
        {
            var (host, admin, token, tree) = await Open();
            using (host) using (tree)
            {
                var file = await Get(admin, "GetFileContant", tree.Styles);
                Assert.Equal(File.ReadAllText(tree.Styles), file.GetProperty("FileContant").GetString());
                Assert.Equal(tree.Styles, file.GetProperty("FolderPath").GetString());
                // No save has happened yet, so the version list is empty rather than missing.
                Assert.Empty(file.GetProperty("StyleEditors").EnumerateArray());
            }
        }

        [Fact]
        public async Task SavesKeepTheTextBeforeEachSaveAndOnlyTenVersions()
        {
            var (host, admin, token, tree) = await Open();
            using (host) using (tree)
            {
                var original = File.ReadAllText(tree.Styles);
                await Save(admin, token, tree.Styles, "body { color: red; }");
                var saved = await Save(admin, token, tree.Styles, "body { color: blue; }");
                Assert.Equal("body { color: blue; }", File.ReadAllText(tree.Styles));

                var versions = saved.GetProperty("StyleEditors").EnumerateArray().ToList();
                Assert.Equal(new[] { 1, 2 }, versions.Select(v => v.GetProperty("VersionNumber").GetInt32()));
                // FilePath is relative to the folder above the top folder, uses forward slashes,
                // and is the same for every version of one file.
                Assert.All(versions, v => Assert.Equal("src/Presentation/Nop.Web/Themes/DefaultClean/Content/css/styles.css", v.GetProperty("FilePath").GetString()));
                // Each version holds the text from before its save. Version 1 is the file as
                // copied, and version 2 is the first saved text.
                Assert.Equal(original, await VersionText(admin, versions[0]));
                Assert.Equal("body { color: red; }", await VersionText(admin, versions[1]));

                for (var i = 3; i <= 11; i++)
                    saved = await Save(admin, token, tree.Styles, "save " + i);
                // Eleven saves would make versions 1 to 11. Only the newest ten, 2 to 11, remain,
                // so the oldest is dropped once the count passes ten.
                Assert.Equal(Enumerable.Range(2, 10), saved.GetProperty("StyleEditors").EnumerateArray().Select(v => v.GetProperty("VersionNumber").GetInt32()).OrderBy(n => n));
                Assert.Equal("save 11", File.ReadAllText(tree.Styles));
            }
        }

        [Fact]
        public async Task RestoresAVersionAndClearsTheFileThenAll()
        {
            var (host, admin, token, tree) = await Open();
            using (host) using (tree)
            {
                var other = Path.Combine(tree.Css, "other.css");
                File.WriteAllText(other, "p { }");
                await Save(admin, token, tree.Styles, "body { color: red; }");
                await Save(admin, token, tree.Styles, "body { color: blue; }");
                await Save(admin, token, other, "p { color: red; }");

                var versions = (await Get(admin, "GetFileContant", tree.Styles)).GetProperty("StyleEditors").EnumerateArray().ToList();
                Assert.Equal("body { color: red; }", await VersionText(admin, versions[1]));

                // Without the antiforgery token both clears are rejected and nothing is removed,
                // which the count of 2 below confirms.
                foreach (var action in new[] { "ClearAllVersionsAForCurrentFile", "ClearAllVersions" })
                    Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync(Url + action, Form(("folderPath", tree.Styles)))).StatusCode);
                Assert.Equal(2, await VersionCount(admin, tree.Styles));

                (await admin.PostAsync(Url + "ClearAllVersionsAForCurrentFile", Form(("folderPath", tree.Styles), ("__RequestVerificationToken", token)))).EnsureSuccessStatusCode();
                Assert.Equal(0, await VersionCount(admin, tree.Styles));
                // Clearing one file's versions leaves other files' versions in place.
                Assert.Equal(1, await VersionCount(admin, other));

                (await admin.PostAsync(Url + "ClearAllVersions", Form(("__RequestVerificationToken", token)))).EnsureSuccessStatusCode();
                Assert.Equal(0, await VersionCount(admin, other));
            }
        }

        [Fact]
        public async Task RefusesScriptsPathsOutsideTheFoldersAndSavesWithoutToken()
        {
            var (host, admin, token, tree) = await Open();
            using (host) using (tree)
            {
                var script = Path.Combine(tree.Css, "site.js");
                File.WriteAllText(script, "var a = 1;");
                File.WriteAllText(Path.Combine(tree.Root, "outside.css"), "secret { }");
                // Seven ".." steps climb from css through Content, DefaultClean, Themes, Nop.Web,
                // Presentation and stubs to Root. That is where outside.css sits, beyond every
                // folder the editor serves.
                var outside = tree.Css + string.Join("/", Enumerable.Repeat("..", 7)) + "/outside.css";

                foreach (var path in new[] { script, outside })
                {
                    // A script, or a file outside the served folders, reads back with null content
                    // and cannot be saved.
                    Assert.Equal(JsonValueKind.Null, (await Get(admin, "GetFileContant", path)).GetProperty("FileContant").ValueKind);
                    Assert.Equal(HttpStatusCode.Forbidden, (await Post(admin, token, path, "changed")).StatusCode);
                }
                // A missing stylesheet inside the served folders is not refused as forbidden; the
                // save fails with a server error instead.
                Assert.Equal(HttpStatusCode.InternalServerError, (await Post(admin, token, Path.Combine(tree.Css, "missing.css"), "changed")).StatusCode);
                Assert.Equal("var a = 1;", File.ReadAllText(script));
                Assert.Equal("secret { }", File.ReadAllText(Path.Combine(tree.Root, "outside.css")));
                // Listing children seven levels above css, which is outside the served folders,
                // yields nothing.
                Assert.Empty((await Get(admin, "GetChildNode", tree.Css + "../../../../../../..")).EnumerateArray());
                Assert.Equal(0, await VersionCount(admin, script));

                // A save without the token is rejected before anything is written.
                var response = await admin.PostAsync(Url + "SaveFileContent", Form(("FolderPath", tree.Styles), ("FileContant", "changed")));
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.NotEqual("changed", File.ReadAllText(tree.Styles));
            }
        }

        [Fact]
        public async Task SavingAPluginsStylesheetAlsoWritesItsBuiltCopy()
        {
            // The top folder is named src here so the plugin's FilePath starts with src/Plugins.
            var (host, admin, token, tree) = await Open("src");
            using (host) using (tree)
            {
                var plugin = Path.Combine(tree.Top, "Plugins", "Nop.Plugin.Demo");
                var built = Path.Combine(tree.Top, "Presentation", "Nop.Web", "Plugins", "Demo", "Content", "demo.css");
                var source = Path.Combine(plugin, "Content", "demo.css");
                Directory.CreateDirectory(Path.GetDirectoryName(source));
                Directory.CreateDirectory(Path.GetDirectoryName(built));
                // The OutputPath leads from the plugin folder to the built Plugins/Demo folder.
                // That is the copy a save of the plugin's stylesheet must also write.
                File.WriteAllText(Path.Combine(plugin, "Nop.Plugin.Demo.csproj"), @"<Project><PropertyGroup><OutputPath>..\..\Presentation\Nop.Web\Plugins\Demo</OutputPath></PropertyGroup></Project>");
                File.WriteAllText(source, "old");
                File.WriteAllText(built, "old");
                var files = Directory.GetFiles(tree.Root, "*", SearchOption.AllDirectories);

                var saved = await Save(admin, token, source, "new");
                Assert.Equal("new", File.ReadAllText(source));
                Assert.Equal("new", File.ReadAllText(built));
                Assert.Equal("src/Plugins/Nop.Plugin.Demo/Content/demo.css", saved.GetProperty("StyleEditors").EnumerateArray().Single().GetProperty("FilePath").GetString());

                await Save(admin, token, tree.Styles, "body { }");
                Assert.Equal("body { }", File.ReadAllText(tree.Styles));
                // A theme stylesheet has no built copy, so saving it leaves the plugin's built
                // file alone.
                Assert.Equal("new", File.ReadAllText(built));
                // The snapshot taken before saving must match the one after. No save adds or
                // removes a file anywhere in the tree.
                Assert.Equal(files, Directory.GetFiles(tree.Root, "*", SearchOption.AllDirectories));
            }
        }

        #region Utilities

        /// <summary>
        /// A host with the editor installed, its administrator, the page's antiforgery token, and the editor's roots
        /// on a temporary tree (the page is compiled first, while the base directory still holds the host's files)
        /// </summary>
        private static async Task<(HostFactory, HttpClient, string, EditorTree)> Open(string top = "stubs")
        {
            var host = new HostFactory();
            var admin = await host.AdminClient();
            await host.Install(admin, "LorviFen.StyleEditor");
            var token = HostFactory.Token(await admin.GetStringAsync("/Admin/StyleEditor"));
            // The tree is built last because building it moves the base directory. The page and
            // its token must be fetched while it still points at the host's files.
            return (host, admin, token, new EditorTree(top));
        }

        private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields)
        {
            return new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));
        }

        private static async Task<JsonElement> Get(HttpClient admin, string action, string folderPath = null)
        {
            // A null folderPath sends no query string at all.
            var query = folderPath == null ? "" : "?folderPath=" + Uri.EscapeDataString(folderPath);
            return JsonDocument.Parse(await admin.GetStringAsync(Url + action + query)).RootElement;
        }

        private static async Task<JsonElement> Child(HttpClient admin, JsonElement node, string name)
        {
            var children = await Get(admin, "GetChildNode", node.GetProperty("FolderPath").GetString());
            // Single throws when the name is absent or appears twice, so each step also asserts
            // that the child exists exactly once.
            return children.EnumerateArray().Single(c => c.GetProperty("name").GetString() == name);
        }

        private static Task<HttpResponseMessage> Post(HttpClient admin, string token, string path, string text)
        {
            return admin.PostAsync(Url + "SaveFileContent", Form(("FolderPath", path), ("FileContant", text), ("__RequestVerificationToken", token)));
        }

        private static async Task<JsonElement> Save(HttpClient admin, string token, string path, string text)
        {
            var response = await Post(admin, token, path, text);
            response.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        private static async Task<string> VersionText(HttpClient admin, JsonElement version)
        {
            var response = await admin.PostAsync(Url + "BindVersionFileContant", Form(("id", version.GetProperty("Id").GetInt32().ToString())));
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("FileContant").GetString();
        }

        private static async Task<int> VersionCount(HttpClient admin, string path)
        {
            return (await Get(admin, "GetFileContant", path)).GetProperty("StyleEditors").GetArrayLength();
        }

        /// <summary>
        /// A temporary tree laid out like the repository (stubs/Presentation/Nop.Web/Themes/DefaultClean), or under another
        /// top folder such as the host's own src, with a copy of the host's stylesheet; the process's base directory points at its Nop.Web/bin folder until disposed
        /// </summary>
        private sealed class EditorTree : IDisposable
        {
            private const string BaseDirectoryKey = "APP_CONTEXT_BASE_DIRECTORY";
            /// <summary>
            /// Field initializers run before the constructor body, so this captures the base
            /// directory before it is redirected. Dispose puts it back.
            /// </summary>
            private readonly object _baseDirectory = AppContext.GetData(BaseDirectoryKey);

            public readonly string Root = Path.Combine(Path.GetTempPath(), "nop-style-" + Guid.NewGuid().ToString("N"));

            private readonly string _top;

            public EditorTree(string top)
            {
                _top = top;
                var web = Path.Combine(Top, "Presentation", "Nop.Web");
                // File.Copy creates no folders, so the css folder must exist first. The fresh GUID
                // root means the target never already exists.
                Directory.CreateDirectory(Css);
                File.Copy(Path.Combine(HostFactory.HostRoot, "Themes", "DefaultClean", "Content", "css", "styles.css"), Styles);
                // Setting this data key changes what AppContext.BaseDirectory reports for the rest
                // of the process, until Dispose.
                AppContext.SetData(BaseDirectoryKey, Path.Combine(web, "bin", "Debug", "net10.0") + "/");
            }

            /// <summary>
            /// Folder paths end in "/" and Styles does not. The FolderPath assertions and the ".."
            /// concatenations rely on this exact form.
            /// </summary>
            public string Top => Path.Combine(Root, _top) + "/";
            public string Theme => Path.Combine(Top, "Presentation", "Nop.Web", "Themes", "DefaultClean") + "/";
            public string Css => Path.Combine(Theme, "Content", "css") + "/";
            public string Styles => Path.Combine(Css, "styles.css");

            public void Dispose()
            {
                AppContext.SetData(BaseDirectoryKey, _baseDirectory);
                // Recursive delete removes everything the test wrote, including the plugin
                // folders.
                Directory.Delete(Root, true);
            }
        }

        #endregion
    }
}
