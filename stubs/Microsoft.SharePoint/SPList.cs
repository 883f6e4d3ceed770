// Stand-in for SharePoint's lists (SPList, SPDocumentLibrary, SPListItem, SPAttachmentCollection
// and the list type enums): a <list> or <library id title rootFolder baseType template hidden catalog>
// of the farm file that SP_FARM_FILE names (FarmFile.cs). A list's items are the files under its
// folder on disk (ids kept in its ".items" file); an item's attachments are the files in
// "<list folder>/Attachments/<id>".
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPBaseType
    {
        GenericList,
        DocumentLibrary,
        Survey,
        Issue
    }

    public enum SPListTemplateType
    {
        GenericList = 100,
        DocumentLibrary = 101,
        Survey = 102,
        Tasks = 107,
        DiscussionBoard = 108,
        XMLForm = 115,
        GanttTasks = 150,
        AdminTasks = 1200
    }

    public class SPList
    {
        internal readonly XElement X;
        private readonly SPWeb _web;

        internal SPList(SPWeb web, XElement list)
        {
            _web = web;
            X = list;
        }

        internal static SPList Create(SPWeb web, XElement list)
        {
            var probe = new SPList(web, list);
            return probe.BaseType == SPBaseType.DocumentLibrary ? new SPDocumentLibrary(web, list) : probe;
        }

        public Guid ID
        {
            get { return FarmFile.Id(X); }
        }

        public string Title
        {
            get { return (string)X.Attribute("title") ?? ""; }
        }

        public bool Hidden
        {
            get { return FarmFile.Flag(X, "hidden"); }
        }

        /// <summary>The "baseType" attribute; by default DocumentLibrary for a &lt;library&gt;, GenericList for a &lt;list&gt;.</summary>
        public SPBaseType BaseType
        {
            get
            {
                string value = (string)X.Attribute("baseType");
                return value != null ? (SPBaseType)Enum.Parse(typeof(SPBaseType), value, true)
                                     : X.Name == "library" ? SPBaseType.DocumentLibrary : SPBaseType.GenericList;
            }
        }

        /// <summary>The "template" attribute (a name or a number); by default DocumentLibrary or GenericList.</summary>
        public SPListTemplateType BaseTemplate
        {
            get
            {
                string value = (string)X.Attribute("template");
                return value != null ? (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), value, true)
                                     : X.Name == "library" ? SPListTemplateType.DocumentLibrary : SPListTemplateType.GenericList;
            }
        }

        public SPWeb ParentWeb
        {
            get { return _web; }
        }

        public SPFolder RootFolder
        {
            get { return new SPFolder(_web, Root); }
        }

        /// <summary>Server-relative URL of the list's "All Items" view page.</summary>
        public string DefaultViewUrl
        {
            get { return Root + (BaseType == SPBaseType.DocumentLibrary ? "/Forms/AllItems.aspx" : "/AllItems.aspx"); }
        }

        internal string Root
        {
            get { return FarmFile.ListRoot(X); }
        }

        internal string Dir
        {
            get { return _web.Site.Farm.DiskPath(_web.Site.WebApp, Root); }
        }

        public SPListItem GetItemById(int id)
        {
            var item = FarmFile.Items(Dir).FirstOrDefault(i => i.Key == id);
            if (item.Value == null)
            {
                throw new ArgumentException("Item " + id + " does not exist in list " + Title + ".");
            }
            return new SPListItem(this, item.Key, item.Value);
        }

        /// <summary>The item whose file is at a server-relative path under this list; null if none.</summary>
        internal SPListItem ItemAt(string path)
        {
            string relative = path.Substring(Root.Length).TrimStart('/');
            var item = FarmFile.Items(Dir).FirstOrDefault(i => i.Value.Equals(relative, StringComparison.OrdinalIgnoreCase));
            return item.Value == null ? null : new SPListItem(this, item.Key, item.Value);
        }

        public override string ToString()
        {
            return Title;
        }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, XElement list) : base(web, list)
        {
        }

        public bool IsCatalog
        {
            get { return FarmFile.Flag(X, "catalog"); }
        }
    }

    public class SPListItem
    {
        private readonly SPList _list;
        private readonly string _relative;

        internal SPListItem(SPList list, int id, string relative)
        {
            _list = list;
            ID = id;
            _relative = relative;
        }

        public int ID { get; private set; }

        /// <summary>Web-relative URL of the item's file.</summary>
        public string Url
        {
            get { return _list.RootFolder.Url + "/" + _relative; }
        }

        /// <summary>The document of a library's item; null for an item of another list.</summary>
        public SPFile File
        {
            get { return _list.BaseType == SPBaseType.DocumentLibrary ? new SPFile(_list.ParentWeb, FarmFile.Join(_list.Root, _relative)) : null; }
        }

        public SPAttachmentCollection Attachments
        {
            get { return new SPAttachmentCollection(_list.ParentWeb, FarmFile.Join(_list.Root, "Attachments/" + ID)); }
        }

        /// <summary>Moves the item's file, and its attachments, to the recycle bin folder.</summary>
        public void Recycle()
        {
            SPSite site = _list.ParentWeb.Site;
            site.Farm.Recycle(site.WebApp, FarmFile.Join(_list.Root, _relative));
            string attachments = FarmFile.Join(_list.Root, "Attachments/" + ID);
            if (Directory.Exists(site.Farm.DiskPath(site.WebApp, attachments)))
            {
                site.Farm.Recycle(site.WebApp, attachments);
            }
        }
    }

    /// <summary>An item's attachments: the files of its attachments folder, by name.</summary>
    public class SPAttachmentCollection
    {
        private readonly SPWeb _web;
        private readonly string _path;

        internal SPAttachmentCollection(SPWeb web, string path)
        {
            _web = web;
            _path = path;
        }

        private string[] Names
        {
            get
            {
                string dir = _web.Site.Farm.DiskPath(_web.Site.WebApp, _path);
                return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray() : new string[0];
            }
        }

        public string this[int iIndex]
        {
            get { return Names[iIndex]; }
        }

        /// <summary>Absolute URL of the attachments folder, ending in '/'.</summary>
        public string UrlPrefix
        {
            get { return FarmFile.Absolute(_web.Site.WebApp, _path) + "/"; }
        }

        /// <summary>An attachment's id is the GUID made of the MD5 of its lower-case server-relative URL; -1 when none has the id.</summary>
        private int FindIndexById(Guid id)
        {
            string[] names = Names;
            using (MD5 md5 = MD5.Create())
            {
                for (int i = 0; i < names.Length; i++)
                {
                    if (new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes((_path + "/" + names[i]).ToLowerInvariant()))) == id)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
    }
}
