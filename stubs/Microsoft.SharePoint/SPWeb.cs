// Stand-in for SharePoint's SPWeb (a site): a <web id title url users groups> of the farm file
// that SP_FARM_FILE names (FarmFile.cs), with its lists, sub-webs, users and groups; its
// documents are files on disk.
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPWeb : IDisposable
    {
        internal readonly SPSite Site;
        internal readonly XElement X;

        internal SPWeb(SPSite site, XElement web)
        {
            Site = site;
            X = web;
        }

        public Guid ID
        {
            get { return FarmFile.Id(X); }
        }

        public string Title
        {
            get { return (string)X.Attribute("title") ?? ""; }
        }

        public string Url
        {
            get { return FarmFile.Absolute(Site.WebApp, ServerRelativeUrl); }
        }

        internal string ServerRelativeUrl
        {
            get { return FarmFile.WebUrl(X); }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public void Update()
        {
            // A web's own settings are not kept: the farm file describes the web, and documents are written to disk at once.
        }

        public SPWebCollection Webs
        {
            get { return new SPWebCollection(X.Elements("web").Select(w => new SPWeb(Site, w))); }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(X.Elements().Where(FarmFile.IsList).Select(l => SPList.Create(this, l))); }
        }

        /// <summary>Every user of the site collection (its &lt;user&gt; elements).</summary>
        public SPUserCollection AllUsers
        {
            get { return new SPUserCollection(Site.X.Elements("user").Select(u => new SPUser(Site, u))); }
        }

        /// <summary>The users that the web's "users" attribute names (login names, ';'-separated).</summary>
        public SPUserCollection Users
        {
            get
            {
                string[] logins = FarmFile.Names(X, "users");
                return new SPUserCollection(AllUsers.Where(u => logins.Contains(u.LoginName, StringComparer.OrdinalIgnoreCase)));
            }
        }

        /// <summary>The site collection's groups that the web's "groups" attribute names (';'-separated).</summary>
        public SPGroupCollection Groups
        {
            get
            {
                string[] names = FarmFile.Names(X, "groups");
                return new SPGroupCollection(Site.X.Elements("group").Where(g => names.Contains((string)g.Attribute("name"), StringComparer.OrdinalIgnoreCase))
                                                                  .Select(g => new SPGroup(Site, g)));
            }
        }

        /// <summary>
        /// The site collection's user whose login name is the current request's user name (either
        /// may carry a claims prefix up to '|'); null when there is no such user.
        /// </summary>
        public SPUser CurrentUser
        {
            get
            {
                HttpContext http = HttpContext.Current;
                string name = http == null || http.User == null ? null : http.User.Identity.Name;
                return string.IsNullOrEmpty(name) ? null : AllUsers.FirstOrDefault(u => SPUser.SameLogin(u.LoginName, name));
            }
        }

        public bool IsCurrentUserMemberOfGroup(int groupId)
        {
            SPUser user = CurrentUser;
            return user != null && user.Groups.Any(g => g.ID == groupId);
        }

        /// <summary>The list holding a URL (absolute, server-relative or web-relative), e.g. its root folder, a view or a document.</summary>
        public SPList GetList(string strUrl)
        {
            SPList list = FindList(Locate(strUrl));
            if (list == null && !strUrl.StartsWith("/") && !FarmFile.IsAbsolute(strUrl))
            {
                list = FindList(FarmFile.Norm(strUrl));
            }
            if (list == null)
            {
                throw new FileNotFoundException("No list at " + strUrl + " in " + Url + ".");
            }
            return list;
        }

        public SPFolder GetFolder(string strUrl)
        {
            return new SPFolder(this, Locate(strUrl));
        }

        public SPFile GetFile(string strUrl)
        {
            return new SPFile(this, Locate(strUrl));
        }

        public SPListItem GetListItem(string strUrl)
        {
            string path = Locate(strUrl);
            SPList list = FindList(path) ?? throw new FileNotFoundException("No list at " + strUrl + " in " + Url + ".");
            return list.ItemAt(path) ?? throw new FileNotFoundException("No item at " + strUrl + " in " + Url + ".");
        }

        public void Dispose()
        {
            // Nothing is held open (see SPSite.Dispose).
        }

        /// <summary>A URL as a server-relative path of this web application.</summary>
        internal string Locate(string url)
        {
            if (FarmFile.IsAbsolute(url))
            {
                var uri = new Uri(url);
                if (uri.Port != Site.Port)
                {
                    throw new ArgumentException(url + " is outside the web application of " + Url + ".");
                }
                return FarmFile.Norm(uri.AbsolutePath);
            }
            return url.StartsWith("/") ? FarmFile.Norm(url) : FarmFile.Join(ServerRelativeUrl, url);
        }

        internal SPList FindList(string path)
        {
            XElement list = FarmFile.ListAt(Site.X, path);
            return list == null ? null : SPList.Create(list.Parent == X ? this : new SPWeb(Site, list.Parent), list);
        }
    }
}
