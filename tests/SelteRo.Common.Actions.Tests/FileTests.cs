/*
 * Runs file, folder, cache, download and redirect actions through the Workflow Run and Action
 * helpers against portals that each test creates, then checks context tokens, returned results,
 * files on disk or the data cache. SiteContent adds pages, modules, permissioned folders and files
 * to a Site, and each test then builds a context from that site before running actions. FileTests
 * starts a local HTTP listener in its constructor for URL-mode saves and closes it in Dispose, so
 * every test instance has its own listener and port. CacheTests sits in a non-parallel collection
 * because one of its steps clears the whole cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.FileSystem;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    /// <summary>
    /// Pages, modules, folders and files of a test's own portal, made through the host stand-in.
    /// </summary>
    internal static class SiteContent
    {
        /// <summary>
        /// Adds a tab to the site's portal; culture and translates let a page be the localized copy
        /// of another, as the redirect tests use. The same TabInfo passed to AddTab is returned,
        /// and callers read its TabID from it.
        /// </summary>
        public static TabInfo Page(this Site site, string name, string culture = null, TabInfo translates = null)
        {
            var tab = new TabInfo { PortalID = site.Id, TabName = name, CultureCode = culture, DefaultLanguageTab = translates };
            TabController.Instance.AddTab(tab);
            return tab;
        }

        /// <summary>
        /// Adds a module to the given page in the same portal, giving actions a module id to
        /// report.
        /// </summary>
        public static ModuleInfo Module(this Site site, TabInfo page)
        {
            var module = new ModuleInfo { PortalID = site.Id, TabID = page.TabID };
            ModuleController.Instance.AddModule(module);
            return module;
        }

        /// <summary>
        /// Permissions such as "READ:Editors", or "!READ:Guests" for a denial.
        /// </summary>
        public static IFolderInfo Folder(this Site site, string path, params string[] permissions)
        {
            var folder = FolderManager.Instance.AddFolder(site.Id, path);
            // Each entry is split on ':' into key and role; an entry with no colon makes
            // permission[1] throw IndexOutOfRangeException.
            foreach (var permission in permissions.Select(p => p.Split(':')))
            {
                // A leading '!' is trimmed from the key and turns AllowAccess off, e.g.
                // "!READ:Guests" gives key READ, role Guests, AllowAccess false.
                folder.FolderPermissions.Add(new FolderPermissionInfo { PermissionKey = permission[0].TrimStart('!'), RoleName = permission[1], AllowAccess = !permission[0].StartsWith("!") });
            }
            return folder;
        }

        /// <summary>
        /// Creates the containing folder through Folder with no permissions, then writes the text
        /// as UTF-8; "docs/report.txt" gives folder "docs" and name "report.txt".
        /// </summary>
        public static IFileInfo File(this Site site, string path, string text = "x")
        {
            return FileManager.Instance.AddFile(site.Folder(Path.GetDirectoryName(path)), Path.GetFileName(path), new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }
    }

    /// <summary>
    /// Disabling parallelization keeps this collection from running alongside other collections,
    /// since ClearAllCache empties the shared DataCache they may also use.
    /// </summary>
    [CollectionDefinition("Whole cache", DisableParallelization = true)]
    public class WholeCacheCollection
    {
    }

    [Collection("Whole cache")]
    public class CacheTests
    {
        [Fact]
        public void ClearCacheItemClearsAKeyTabsPortalsOrAll()
        {
            var site = new Site();
            var other = new Site();
            // Reads the new page through TabController before any action runs, so the tabs cache
            // of this site has been used before ClearTabsCache is checked.
            TabController.Instance.GetTab(site.Page("Home").TabID, site.Id);
            DataCache.SetCache("key" + site.Id, 1);
            // The same ":x" key in both portals shows that portal clearing touches only the
            // portals listed.
            DataCache.SetCache(site.Id + ":x", 1);
            DataCache.SetCache(other.Id + ":x", 1);
            var context = site.Context();

            // Clears one named key plus the tabs cache, but leaves the portal's other entries.
            Run(context, new[] { Action("DNNActions.ClearCacheItem", new { CacheKey = "key" + site.Id, ClearTabsCache = true }) });
            Assert.Null(DataCache.GetCache<object>("key" + site.Id));
            Assert.Null(DataCache.GetCache<object>(site.Id + ":Tabs"));
            Assert.NotNull(DataCache.GetCache<object>(site.Id + ":x"));

            // The trailing ';' and newline are accepted, so only the other portal's entry goes.
            Run(context, new[] { Action("DNNActions.ClearCacheItem", new { ClearPortalsCache = true, PortalIds = other.Id + ";\n" }) });
            Assert.NotNull(DataCache.GetCache<object>(site.Id + ":x"));
            Assert.Null(DataCache.GetCache<object>(other.Id + ":x"));

            // ClearAllCache also removes entries no earlier step touched.
            Run(context, new[] { Action("DNNActions.ClearCacheItem", new { ClearAllCache = true }) });
            Assert.Null(DataCache.GetCache<object>(site.Id + ":x"));

            // "two" is not a number, so parsing the list fails with the user message checked
            // below.
            var ex = Assert.Throws<InternalException>(() => Run(context, new[] { Action("DNNActions.ClearCacheItem", new { PortalIds = "1,two" }) }));
            Assert.Equal("Error parsing Portal IDs.", ex.UserMessage);
        }
    }

    public class FileTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string server;

        /// <summary>
        /// Answers with the Content-Type and Content-Disposition file name given as "type" and
        /// "cd" in the query, and the X-Order header as the body; /missing with 404.
        /// </summary>
        public FileTests()
        {
            // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can bind
            // the same port through the prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            server = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // HttpListener prefixes must end with '/', which server does.
            listener.Prefixes.Add(server);
            listener.Start();
            // Serves one request per pass on a background task; GetContext blocks until a request
            // arrives.
            Task.Run(() =>
            {
                // Closing the listener in Dispose turns IsListening false; a GetContext still
                // blocked at that moment throws instead, which also ends the task.
                while (listener.IsListening)
                {
                    var http = listener.GetContext();
                    var query = http.Request.QueryString;
                    // "/missing" gives the 404 that the "HTTP 404" theory row expects; all other
                    // paths give 200.
                    http.Response.StatusCode = http.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                    if (query["type"] != null)
                    {
                        http.Response.ContentType = query["type"];
                    }
                    if (query["cd"] != null)
                    {
                        // The cd value is quoted into the header, so "?cd=a.png" gives attachment;
                        // filename="a.png".
                        http.Response.Headers["Content-Disposition"] = "attachment; filename=\"" + query["cd"] + "\"";
                    }
                    // Echoes the X-Order header so tests can check that request headers were
                    // tokenized and sent; with no header the body is just "order ".
                    var bytes = Encoding.UTF8.GetBytes("order " + http.Request.Headers["X-Order"]);
                    http.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response sends it and frees the context before the next
                    // GetContext.
                    http.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Reads from PhysicalPath so assertions check the bytes actually on disk, not what the
        /// file manager reports.
        /// </summary>
        private static string Text(IFileInfo file) => System.IO.File.ReadAllText(file.PhysicalPath);

        [Fact]
        public void CopyFileCopiesIntoANewFolderAndStoresTheCopysTokens()
        {
            var site = new Site();
            site.File("docs/report.txt", "R");
            var context = site.Context();

            // The first copy goes into a folder that does not exist yet; the second names a
            // missing file with IgnoreErrors, so the run goes on and its token stays unset.
            Run(context, new[]
            {
                Action("DNNActions.CopyFile", new { OriginalFile = "docs/report.txt", DestinationFolder = "copies/2024", OutputTokenName = "Copy" }),
                Action("DNNActions.CopyFile", new { OriginalFile = "docs/none.txt", DestinationFolder = "/", IgnoreErrors = true, OutputTokenName = "None" })
            });

            // The OutputTokenName token holds the new file's id, and "Copy:RelativeUrl" holds its
            // portal URL.
            var copy = FileManager.Instance.GetFile(int.Parse(context["Copy"].ToString()));
            Assert.Equal("copies/2024/report.txt", copy.RelativePath);
            Assert.Equal("R", Text(copy));
            Assert.Equal($"/Portals/{site.Id}/copies/2024/report.txt", context["Copy:RelativeUrl"].ToString());
            Assert.Null(context["None"]);
            // A destination climbing out with "../" is refused with ArgumentException even though
            // the source file exists.
            Assert.Throws<ArgumentException>(() => Run(context, new[] { Action("DNNActions.CopyFile", new { OriginalFile = "docs/report.txt", DestinationFolder = "../x" }) }));
        }

        [Fact]
        public void DeleteFileDeletesEachIdentifiedFile()
        {
            var site = new Site();
            var a = site.File("docs/a.txt");
            var b = site.File("docs/b.txt");
            var other = new Site().File("docs/a.txt");

            // The list mixes a relative path, a file id, an empty entry from ";;", ", " as a
            // separator and a path that does not exist; the run must not fail on the empty or
            // unknown entries.
            Run(site.Context(), new[] { Action("DNNActions.DeleteFile", new { Identifier = $"docs/a.txt;;{b.FileId}, nowhere/x.txt" }) });

            Assert.False(System.IO.File.Exists(a.PhysicalPath) || System.IO.File.Exists(b.PhysicalPath));
            // A physical path of another portal's file is refused with "Failed to delete file" and
            // the file stays on disk.
            var ex = Assert.Throws<Exception>(() => Run(site.Context(), new[] { Action("DNNActions.DeleteFile", new { Identifier = other.PhysicalPath }) }));
            Assert.StartsWith("Failed to delete file", ex.Message);
            Assert.True(System.IO.File.Exists(other.PhysicalPath));
        }

        [Fact]
        public void DeleteFolderDeletesSubfoldersOnlyWhenRecursive()
        {
            var site = new Site();
            site.File("archive/2024/a.txt");
            var archive = site.Folder("archive");
            var context = site.Context();

            // "archive" holds the subfolder "2024", so a non-recursive delete fails; IgnoreErrors
            // swallows that, while the next run without it throws.
            Run(context, new[] { Action("DNNActions.DeleteFolder", new { Identifier = "archive", IgnoreErrors = true }) });
            var ex = Assert.Throws<Exception>(() => Run(context, new[] { Action("DNNActions.DeleteFolder", new { Identifier = "archive" }) }));
            Assert.Equal("Failed to delete folder 'archive' with recursive False", ex.Message);
            // The folder is named by its id this time, and Recursive is a string that is parsed to
            // true.
            Run(context, new[] { Action("DNNActions.DeleteFolder", new { Identifier = archive.FolderID.ToString(), Recursive = "true" }) });

            Assert.False(Directory.Exists(archive.PhysicalPath));
            // Deleting a folder that is already gone does not throw.
            Run(context, new[] { Action("DNNActions.DeleteFolder", new { Identifier = "archive" }) });
        }

        [Fact]
        public void SaveFileToDiskWritesTextBase64AndDownloadsWithItsTokens()
        {
            var site = new Site();
            var context = site.Context();
            // Token Id is used in the text content, the file name pattern and the URL-mode request
            // header.
            context["Id"] = "7";
            // Allowed entries carry an extension such as ".png" in MimeType.
            var allowed = new[] { new { MimeType = ".png" } };

            // Text mode tokenizes both content and pattern into "Order 7" in order-7.txt; Base64
            // mode takes png from the data URL to make logo.png; Url mode sends X-Order 7, so the
            // server writes "order 7".
            Run(context, new[]
            {
                Action("Documents.SaveFileToDisk", new { InputMode = "Text", Content = "Order [Id]", Folder = "out", Pattern = "order-[Id]", AbsoluteURLOutputTokenName = "T:Abs", PhysicalPathOutputTokenName = "T:Path", FileIdOutputTokenName = "T:Id" }),
                Action("Documents.SaveFileToDisk", new { InputMode = "Base64", Content = "data:image/png;base64,iVBORw==", Folder = "out", Pattern = "logo", AllowedExtensions = allowed, RelativeURLOutputTokenName = "B" }),
                Action("Documents.SaveFileToDisk", new { InputMode = "Url", Url = server + "f?type=text/plain", Headers = new Dictionary<string, string> { ["X-Order"] = "[Id]" }, Folder = "out", Pattern = "web", FileIdOutputTokenName = "U" })
            });

            // The T:Path token holds the physical path, which GetFile resolves back to the saved
            // file.
            var textFile = FileManager.Instance.GetFile(context["T:Path"].ToString());
            Assert.Equal("Order 7", Text(textFile));
            Assert.Equal(textFile.FileId.ToString(), context["T:Id"].ToString());
            Assert.Equal($"http://localhost/Portals/{site.Id}/out/order-7.txt", context["T:Abs"].ToString());
            Assert.Equal($"/Portals/{site.Id}/out/logo.png", context["B"].ToString());
            Assert.Equal("order 7", Text(FileManager.Instance.GetFile(int.Parse(context["U"].ToString()))));

            // The data URL declares pdf while only .png is allowed, so the save fails with the
            // extension named.
            var ex = Assert.Throws<InternalException>(() => Run(context, new[] { Action("Documents.SaveFileToDisk", new { InputMode = "Base64", Content = "data:application/pdf;base64,JVBE", Folder = "out", AllowedExtensions = allowed }) }));
            Assert.Equal("[SaveFile] Invalid Base64 content. The 'pdf' extension is not allowed.", ex.Message);
        }

        /// <summary>
        /// Expected is the saved file name; a leading '!' instead marks a failure whose message
        /// must contain the rest. Rows show: the response Content-Type replaces the pattern's
        /// extension (report.pdf to report.html); an unknown type with cd=a.png gives a.txt; a bare
        /// Content-Disposition name is kept (data.csv); the URL path supplies json for pattern
        /// "list"; no extension anywhere falls back to .txt; pdf and bin are refused when only .txt
        /// is allowed; and a data URL needs its "data:" prefix.
        /// </summary>
        [Theory]
        [InlineData("Url", "f?type=text/html", "report.pdf", "report.html")]
        [InlineData("Url", "f?type=image/x-unknown&cd=a.png", "", "a.txt")]
        [InlineData("Url", "f?cd=data.csv", "", "data.csv")]
        [InlineData("Url", "list.json?x=1", "list", "list.json")]
        [InlineData("Url", "noext", "x", "x.txt")]
        [InlineData("Url", "f?type=application/pdf", "x", "!The 'pdf' extension is not allowed.")]
        [InlineData("Url", "f.bin", "x", "!The computed 'bin' extension is not allowed.")]
        [InlineData("Url", "missing", "x", "!HTTP 404")]
        [InlineData("Base64", "data:image/png;base64,iVBORw==", "photo.txt", "photo.png")]
        [InlineData("Base64", "image/png;base64,iVBORw==", "x", "!Invalid Base64 content. Expected format")]
        public void SaveFileToDiskChoosesTheExtension(string mode, string input, string pattern, string expected)
        {
            var site = new Site();
            var context = site.Context();
            // Url and Content both receive the input and only the one matching the mode is used;
            // only failure rows restrict AllowedExtensions to .txt, and the empty list on success
            // rows lets json, csv, html and png through.
            var save = Action("Documents.SaveFileToDisk", new
            {
                InputMode = mode, Url = server + input, Content = input, Folder = "in", Pattern = pattern, RelativeURLOutputTokenName = "Saved",
                AllowedExtensions = expected.StartsWith("!") ? new[] { new { MimeType = ".txt" } } : new object[0]
            });

            if (expected.StartsWith("!"))
            {
                // ThrowsAny is used because the rows fail with different exception types.
                Assert.Contains(expected.Substring(1), Assert.ThrowsAny<Exception>(() => Run(context, new[] { save })).Message);
                return;
            }
            Run(context, new[] { save });
            // EndsWith skips the "/Portals/{id}" prefix of the relative URL.
            Assert.EndsWith("/in/" + expected, context["Saved"].ToString());
        }

        [Fact]
        public void DownloadFileHandsOutAFileOfAReadableFolder()
        {
            var site = new Site();
            var ada = site.User("ada");
            site.Role("Editors", ada);
            site.Folder("private", "READ:Editors");
            site.File("private/plan.txt", "The plan");

            // NewFileName has no extension, so the file's own .txt is added; ForceDownload is a
            // string parsed to true.
            var result = (DownloadFileResult)Run(site.Context(site.Reload(ada)), new[] { Action("Response.DownloadFile", new { FileIdentifier = "private/plan.txt", NewFileName = "Plan", ForceDownload = "true" }) });

            Assert.Equal("Plan.txt", result.FileName);
            Assert.True(result.ForceDownload);
            using (var reader = new StreamReader(result.Content))
            {
                Assert.Equal("The plan", reader.ReadToEnd());
            }
            // An empty identifier fails with ArgumentNullException before any lookup.
            Assert.Throws<ArgumentNullException>(() => Run(site.Context(ada), new[] { Action("Response.DownloadFile", new { FileIdentifier = "" }) }));
        }

        /// <summary>
        /// Rows show that READ or WRITE for a role grants download, READ for All Users does too, a
        /// role the user lacks or DELETE alone does not, a denial for Editors beats an All Users
        /// grant, and no user is refused even when All Users may read.
        /// </summary>
        [Theory]
        [InlineData(true, "READ:Editors", true)]
        [InlineData(true, "WRITE:Editors", true)]
        [InlineData(true, "READ:All Users", true)]
        [InlineData(true, "READ:Guests", false)]
        [InlineData(true, "DELETE:Editors", false)]
        [InlineData(true, "READ:All Users;!READ:Editors", false)]
        [InlineData(false, "READ:All Users", false)]
        public void DownloadFileChecksTheFolderPermissions(bool withUser, string permissions, bool allowed)
        {
            var site = new Site();
            var ada = site.User("ada");
            site.Role("Editors", ada);
            // Splitting on ';' passes each rule to Folder's params list.
            site.Folder("docs", permissions.Split(';'));
            site.File("docs/a.txt");
            var download = new[] { Action("Response.DownloadFile", new { FileIdentifier = "docs/a.txt" }) };

            if (allowed)
            {
                Assert.IsType<DownloadFileResult>(Run(site.Context(site.Reload(ada)), download));
            }
            else
            {
                // A null user gives a context without a signed-in user.
                Assert.Throws<PermissionsNotMetException>(() => Run(site.Context(withUser ? site.Reload(ada) : null), download));
            }
        }

        /// <summary>
        /// where is own portal, other portal, a physical server path or an app-relative path. Rows
        /// show that an own file needs the user override, another portal's file needs user and
        /// portal overrides, a server path needs all three, and "~/server.txt" maps to the same
        /// server file.
        /// </summary>
        [Theory]
        [InlineData("own", false, false, false, null)]
        [InlineData("own", true, false, false, "own")]
        [InlineData("other", false, true, false, null)]
        [InlineData("other", true, false, false, null)]
        [InlineData("other", true, true, false, "other")]
        [InlineData("server", true, true, false, null)]
        [InlineData("server", true, true, true, "server")]
        [InlineData("app", true, true, true, "server")]
        public void DownloadFileOverridesEachSecurity(string where, bool user, bool portal, bool server, string expected)
        {
            var site = new Site();
            var other = new Site();
            // Writes server.txt at the application root, so both the full path and "~/server.txt"
            // resolve to it.
            var serverFile = Path.Combine(Directory.CreateDirectory(DotNetNuke.Common.Globals.ApplicationMapPath).FullName, "server.txt");
            System.IO.File.WriteAllText(serverFile, "server");
            // The other portal's file is named by a "~/Portals/{id}/" path, so it is found outside
            // the current portal.
            var identifier = where == "own" ? site.File("docs/a.txt", "own").RelativePath
                : where == "other" ? $"~/Portals/{other.Id}/" + other.File("docs/a.txt", "other").RelativePath
                : where == "app" ? "~/server.txt" : serverFile;
            var download = new[] { Action("Response.DownloadFile", new { FileIdentifier = identifier, OverrideUserSecurity = user, OverridePortalSecurity = portal, OverrideServerSecurity = server }) };

            if (expected == null)
            {
                // A newly constructed UserInfo is used, so only the override flags decide whether
                // the file is reached.
                Assert.ThrowsAny<Exception>(() => Run(site.Context(new UserInfo()), download));
                return;
            }
            using (var reader = new StreamReader(((DownloadFileResult)Run(site.Context(new UserInfo()), download)).Content))
            {
                Assert.Equal(expected, reader.ReadToEnd());
            }
        }

        [Fact]
        public void DowndloadFilePostsTheTextToTheFileHandler()
        {
            // Sets the application virtual path to "/", so the form action starts at
            // "/DesktopModules".
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            var site = new Site();
            var context = site.Context();
            context.Page = site.Page("Orders");
            context.Module = site.Module(context.Page);
            // The portal culture is what appears as language=de-DE in the action URL.
            context.Portal.CultureCode = "de-DE";
            context["Id"] = "7";

            // The empty FileName and the tokenized content are posted; the content is HTML-encoded
            // in the value attribute, the headers become encoded JSON, and FileCheck is passed on
            // untokenized.
            var form = ((FormPostOnClientSide)Run(context, new[] { Action("Message.DowndloadFile", new { FileName = "", DowndloadFile = "Total: [Id] <b>", FileTypeId = "text/plain", FileCheck = "[Id] == 7", Headers = new { X = "[Id]" } }) })).FormHtml;

            Assert.Contains($"action='/DesktopModules/SelteRo/Common/CommonApi.ashx?method=FileResponse&_mid={context.Module.ModuleID}&_tabid={context.Page.TabID}&_aliasid={site.Id}&language=de-DE'", form);
            Assert.Contains("name='content' value='Total: 7 &lt;b&gt;'", form);
            Assert.Contains("name='stringHeaders' value='{&quot;X&quot;:&quot;7&quot;}'", form);
            Assert.Contains("name='fileCheck' value='[Id] == 7'", form);
        }

        /// <summary>
        /// The provider flag turns query pairs into path segments (id/7/n/a%20b); the locale flag
        /// swaps the page for its fr-FR copy and adds /language/fr-FR; a null PageId uses the
        /// current page, Accueil. "#top" stays at the end in every row.
        /// </summary>
        [Theory]
        [InlineData(false, false, "0", "/Home/tabid/{0}?id=7&n=a%20b#top")]
        [InlineData(true, false, "0", "/Home/tabid/{0}/id/7/n/a%20b#top")]
        [InlineData(false, true, "0", "/Accueil/tabid/{1}/language/fr-FR?id=7&n=a%20b#top")]
        [InlineData(true, true, "0", "/Accueil/tabid/{1}/language/fr-FR/id/7/n/a%20b#top")]
        [InlineData(false, false, null, "/Accueil/tabid/{1}?id=7&n=a%20b#top")]
        public void RedirectToPageActionBuildsThePageUrl(bool provider, bool locale, string page, string expected)
        {
            var site = new Site();
            var home = site.Page("Home", "en-US");
            var accueil = site.Page("Accueil", "fr-FR", home);
            var context = site.Context();
            context.Page = accueil;
            // The current culture decides which localized copy EnforceCurrentLocale picks.
            context.Culture = new CultureInfo("fr-FR");
            context["Name"] = "a b";

            var result = (RedirectToUrl)Run(context, new[] { Action("Redirect.RedirectToPageAction", new { PageId = page == null ? null : home.TabID.ToString(), QueryString = "id=7&n=[Name]#top", QueryStringUseUrlProvider = provider, EnforceCurrentLocale = locale, OpenInPopup = true }) });

            // {0} is Home's tab id and {1} is Accueil's.
            Assert.Equal("http://localhost" + string.Format(expected, home.TabID, accueil.TabID), result.Url);
            Assert.Equal(true, result.Options["popup"]);
        }

        /// <summary>
        /// Q is empty, so the query becomes "" or "#" and the URL must carry neither '?' nor '#'.
        /// </summary>
        [Theory]
        [InlineData("[Q]")]
        [InlineData("#[Q]")]
        public void RedirectToPageActionTakesAQueryStringThatComesOutEmpty(string query)
        {
            var site = new Site();
            var context = site.Context();
            context.Page = site.Page("Home");
            context["Q"] = "";

            var result = (RedirectToUrl)Run(context, new[] { Action("Redirect.RedirectToPageAction", new { QueryString = query }) });

            Assert.Equal($"http://localhost/Home/tabid/{context.Page.TabID}", result.Url);
        }

        [Fact]
        public void RedirectToFileActionRedirectsToAFileOfThePortal()
        {
            var site = new Site();
            var file = site.File("docs/a b.txt");
            var foreign = new Site().File("docs/a.txt");
            // Wraps the id in a one-item PortalFile list of Text/Value pairs, as the action
            // receives it.
            RedirectToUrl Redirect(object value) => (RedirectToUrl)Run(site.Context(), new[] { Action("Redirect.RedirectToFileAction", new { PortalFile = new[] { new { Text = "A", Value = value } }, OpenInNewTab = true }) });

            var result = Redirect(file.FileId);

            Assert.Equal($"/Portals/{site.Id}/docs/a b.txt", result.Url);
            Assert.Equal(true, result.Options["newTab"]);
            // A file id from another portal is refused, and a value that is not an id fails to
            // parse.
            Assert.Contains("belongs to a different portal", Assert.Throws<Exception>(() => Redirect(foreign.FileId)).Message);
            Assert.Equal("Could not parse portal file to download", Assert.Throws<Exception>(() => Redirect("a.txt")).Message);
        }
    }
}
