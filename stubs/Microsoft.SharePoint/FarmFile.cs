// Stand-in for SharePoint's configuration and content databases, which this machine lacks.
//
// The farm is described by ONE XML file, named by the environment variable SP_FARM_FILE
// (format: farm.example.xml beside this file, and stubs/README.md). Its documents are kept in
// a folder on disk: <documents>/<port>/<server-relative path>, where <documents> is the farm
// element's "documents" attribute (relative to the farm file's folder; default "documents")
// and <port> the port of the web application. A list's item ids are kept in "<list folder>/.items";
// recycled documents are moved to <documents>/.recycle/<time>/<port>/<server-relative path>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal sealed class FarmFile
    {
        public const string Setting = "SP_FARM_FILE";
        private static readonly object Gate = new object();
        private static FarmFile _cached;

        public readonly XElement Root;
        public readonly string DocumentsDir;
        private readonly string _path;
        private readonly DateTime _stamp;

        private FarmFile(string path)
        {
            _path = path;
            _stamp = File.GetLastWriteTimeUtc(path);
            Root = XDocument.Load(path).Root;
            DocumentsDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), (string)Root.Attribute("documents") ?? "documents");
        }

        /// <summary>The farm that SP_FARM_FILE names, read again when the file changes; null when it names no file.</summary>
        public static FarmFile Load()
        {
            string path = Environment.GetEnvironmentVariable(Setting);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            lock (Gate)
            {
                if (_cached == null || _cached._path != path || _cached._stamp != File.GetLastWriteTimeUtc(path))
                {
                    _cached = new FarmFile(path);
                }
                return _cached;
            }
        }

        public static FarmFile Require()
        {
            FarmFile farm = Load();
            if (farm == null)
            {
                throw new InvalidOperationException("No SharePoint farm: the environment variable " + Setting + " names no farm file.");
            }
            return farm;
        }

        public static Guid Id(XElement x)
        {
            return new Guid((string)x.Attribute("id"));
        }

        public static bool Flag(XElement x, string name)
        {
            return (bool?)x.Attribute(name) ?? false;
        }

        public static string[] Names(XElement x, string name)
        {
            return ((string)x.Attribute(name) ?? "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        #region URLs
        public static bool IsAbsolute(string url)
        {
            return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A server-relative path: unescaped, one leading '/', no trailing '/', no query.</summary>
        public static string Norm(string path)
        {
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                path = path.Substring(0, query);
            }
            return "/" + Uri.UnescapeDataString(path).Replace('\\', '/').Trim('/');
        }

        public static string Join(string serverRelative, string relative)
        {
            return Norm(serverRelative.TrimEnd('/') + "/" + relative);
        }

        public static bool IsUnder(string path, string prefix)
        {
            return prefix == "/" || path.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                   || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The path relative to a web's server-relative URL, as SharePoint's Url members give it.</summary>
        public static string Relative(string webUrl, string path)
        {
            return IsUnder(path, webUrl) ? path.Substring(webUrl == "/" ? 0 : webUrl.Length).TrimStart('/') : path.TrimStart('/');
        }
        #endregion

        #region The farm's tree
        public static int Port(XElement webApp)
        {
            return new Uri((string)webApp.Attribute("url")).Port;
        }

        public static string BaseUrl(XElement webApp)
        {
            return ((string)webApp.Attribute("url")).TrimEnd('/');
        }

        public static string Absolute(XElement webApp, string path)
        {
            return BaseUrl(webApp) + (path == "/" ? "" : path);
        }

        public XElement WebApplication(int port)
        {
            return Root.Descendants("webApplication").FirstOrDefault(w => Port(w) == port);
        }

        public static string SiteUrl(XElement site)
        {
            return Norm((string)site.Attribute("url") ?? "/");
        }

        /// <summary>A web's "url" (server-relative) may be left out on a site collection's root web.</summary>
        public static string WebUrl(XElement web)
        {
            return Norm((string)web.Attribute("url") ?? (string)web.Parent.Attribute("url") ?? "/");
        }

        public static XElement SiteAt(XElement webApp, string path)
        {
            return webApp.Elements("site").Where(s => IsUnder(path, SiteUrl(s))).OrderByDescending(s => SiteUrl(s).Length).FirstOrDefault();
        }

        public static XElement WebAt(XElement site, string path)
        {
            return site.Descendants("web").Where(w => IsUnder(path, WebUrl(w))).OrderByDescending(w => WebUrl(w).Length).FirstOrDefault();
        }

        public static bool IsList(XElement x)
        {
            return x.Name == "list" || x.Name == "library";
        }

        /// <summary>A list's root folder (web-relative "rootFolder"; by default its title, under "Lists/" for a list).</summary>
        public static string ListRoot(XElement list)
        {
            string title = (string)list.Attribute("title");
            return Join(WebUrl(list.Parent), (string)list.Attribute("rootFolder") ?? (list.Name == "library" ? title : "Lists/" + title));
        }

        public static XElement ListAt(XElement site, string path)
        {
            return site.Descendants().Where(x => IsList(x) && IsUnder(path, ListRoot(x))).OrderByDescending(x => ListRoot(x).Length).FirstOrDefault();
        }
        #endregion

        #region Documents on disk
        public string DiskPath(XElement webApp, string path)
        {
            return Path.Combine(DocumentsDir, Port(webApp).ToString(), path.TrimStart('/'));
        }

        /// <summary>Moves a document (or a folder, such as an item's attachments) to the recycle bin folder.</summary>
        public void Recycle(XElement webApp, string path)
        {
            string source = DiskPath(webApp, path);
            string target = Path.Combine(DocumentsDir, ".recycle", DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), Port(webApp).ToString(), path.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(source))
            {
                File.Move(source, target);
            }
            else
            {
                Directory.Move(source, target);
            }
        }

        /// <summary>
        /// The items of a list: every file under its folder (but Forms/, Attachments/ and dot-names),
        /// by id. The ids are kept in "&lt;list folder&gt;/.items" ("next" and one "id TAB path" a line);
        /// a file not listed yet gets the next id, and an id is never given twice.
        /// </summary>
        public static List<KeyValuePair<int, string>> Items(string listDir)
        {
            lock (Gate)
            {
                string index = Path.Combine(listDir, ".items");
                var items = new List<KeyValuePair<int, string>>();
                int next = 1;
                if (File.Exists(index))
                {
                    foreach (string[] parts in File.ReadAllLines(index).Select(l => l.Split('\t')).Where(p => p.Length == 2))
                    {
                        if (parts[0] == "next")
                            next = int.Parse(parts[1]);
                        else
                            items.Add(new KeyValuePair<int, string>(int.Parse(parts[0]), parts[1]));
                    }
                }
                if (!Directory.Exists(listDir))
                {
                    return new List<KeyValuePair<int, string>>();
                }
                items.RemoveAll(i => !File.Exists(Path.Combine(listDir, i.Value)));
                var files = Directory.GetFiles(listDir, "*", SearchOption.AllDirectories)
                                     .Select(f => f.Substring(listDir.Length).Replace('\\', '/').TrimStart('/'))
                                     .Where(f => !f.Split('/').Any(s => s.StartsWith(".")) && !f.StartsWith("Forms/") && !f.StartsWith("Attachments/"))
                                     .OrderBy(f => f, StringComparer.Ordinal);
                foreach (string file in files.Where(f => items.All(i => i.Value != f)))
                {
                    items.Add(new KeyValuePair<int, string>(next++, file));
                }
                File.WriteAllLines(index, new[] { "next\t" + next }.Concat(items.Select(i => i.Key + "\t" + i.Value)));
                return items;
            }
        }
        #endregion
    }
}
