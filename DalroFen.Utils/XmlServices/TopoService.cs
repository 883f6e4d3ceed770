/*
 * Reads and edits a topology XML document in which site elements hold web elements, and webs hold
 * library and list entries and a users group, then writes it to topo.xml in the install directory.
 * The Insert methods change _topoDocument and find the parent web by id, while the Get and Exist
 * methods query TopoDocument; both come from the base class. Inserts reach disk only when Save is
 * called. Reads take parent data from position in the tree, so inserted elements must stay where
 * these methods put them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalroFen.Utils.Log;
using DalroFen.Utils.XmlRepositories;
using DalroFen.Utils.XmlRepositories.Domains;
namespace DalroFen.Utils.XmlServices
{
    public class TopoService : XmlServiceBase
    {
        /// <summary>
        /// Insert a TopoLibrary to xml.
        /// </summary>
        /// <param name="topoLibrary">The topo library.</param>
        public void InsertLibrary(TopoLibrary topoLibrary)
        {
            // XAttribute rejects null values, so a null Guid, Title or RelativePath throws
            // ArgumentNullException.
            var topoLibraryElement = new XElement("library",
                                                  new XAttribute("id", topoLibrary.Guid),
                                                  new XAttribute("title", topoLibrary.Title),
                                                  new XAttribute("relativePath", topoLibrary.RelativePath));

            // Single throws unless exactly one web carries this WebId, so the web must already be
            // in the document and its id must be unique.
            var webElement = _topoDocument.Root.Descendants("web")
                                          .Single(w => w.Attribute("id").Value == topoLibrary.WebId);

            webElement.Add(topoLibraryElement);
        }

        /// <summary>
        /// Insert a TopoList to xml.
        /// </summary>
        /// <param name="topoList">The topo list.</param>
        public void InsertList(TopoList topoList)
        {
            var topoListElement = new XElement("list",
                                               new XAttribute("id", topoList.Guid),
                                               new XAttribute("title", topoList.Title),
                                               new XAttribute("relativePath", topoList.RelativePath));

            // Same lookup as for libraries, with the same need for exactly one matching web.
            var webElement = _topoDocument.Root.Descendants("web")
                                          .Single(w => w.Attribute("id").Value == topoList.WebId);

            webElement.Add(topoListElement);
        }

        /// <summary>
        /// Insert a TopoUser to xml.
        /// </summary>
        /// <param name="topoUser">The topo user.</param>
        public void InsertUser(TopoUser topoUser)
        {
            var topoUserElement = new XElement("user",
                                               new XAttribute("name", topoUser.DisplayName),
                                               new XAttribute("uid", topoUser.Uid),
                                               new XAttribute("loginName", topoUser.LoginName),
                                               new XAttribute("isDomainGroup", topoUser.IsDomainGroup));

            var webElement = _topoDocument.Root.Descendants("web")
                                          .Single(w => w.Attribute("id").Value == topoUser.WebId);

            // Each web holds one users element, created on its first user insert.
            // GetAllUsersByWebId relies on this by going up two parents from a user.
            var usersElement = webElement.Element("users");
            if (usersElement == null)
            {
                webElement.Add(new XElement("users"));
                usersElement = webElement.Element("users");
            }

            // No duplicate check is made, so inserting the same user twice adds two entries.
            usersElement.Add(topoUserElement);
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        public void Save()
        {
            // The path is joined by plain concatenation, so InstalledDirPath needs its trailing
            // separator: "C:\App\" gives "C:\App\topo.xml".
            _topoDocument.Save(CPRegistry.InstalledDirPath + XmlFileNames.TOPO);
        }

        /// <summary>
        /// Gets all topo webs.
        /// </summary>
        /// <returns></returns>
        public List<TopoWeb> GetAllTopoWeb()
        {
            // SiteId and SiteUrl come from the parent element's guid and title attributes, so a
            // site's URL is read from its title.
            return TopoDocument.Descendants("web")
                               .Select(w => new TopoWeb
                               {
                                   Guid = w.Attribute("id").Value,
                                   Title = w.Attribute("title").Value,
                                   Url = w.Attribute("url").Value,
                                   SiteId = w.Parent.Attribute("guid").Value,
                                   SiteUrl = w.Parent.Attribute("title").Value
                               }).ToList();
        }

        /// <summary>
        /// Gets all topo libraries.
        /// </summary>
        /// <returns></returns>
        public List<TopoLibrary> GetAllTopoLibraries()
        {
            // WebId is not stored on the library; it comes from the enclosing web's id.
            return TopoDocument.Descendants("library")
                               .Select(w => new TopoLibrary
                               {
                                   Guid = w.Attribute("id").Value,
                                   Title = w.Attribute("title").Value,
                                   RelativePath = w.Attribute("relativePath").Value,
                                   WebId = w.Parent.Attribute("id").Value
                               }).ToList();
        }

        /// <summary>
        /// Gets all topo list.
        /// </summary>
        /// <returns></returns>
        public List<TopoList> GetAllTopoList()
        {
            return TopoDocument.Descendants("list")
                               .Select(w => new TopoList
                               {
                                   Guid = w.Attribute("id").Value,
                                   Title = w.Attribute("title").Value,
                                   RelativePath = w.Attribute("relativePath").Value,
                                   WebId = w.Parent.Attribute("id").Value
                               }).ToList();
        }

        /// <summary>
        /// Gets all libraries by web id.
        /// </summary>
        /// <param name="webId">The web id.</param>
        /// <param name="fullUrl">The full url.</param>
        /// <returns></returns>
        public List<TopoLibrary> GetAllLibrariesByWebId(string webId, string fullUrl)
        {
            // Both id and url must match exactly. A web with the right id but a url differing only
            // in case gives an empty list, because string equality is ordinal.
            return TopoDocument.Descendants("library")
                               .Where(w => w.Parent.Attribute("id").Value == webId
                                        && w.Parent.Attribute("url").Value == fullUrl)
                               .Select(w => new TopoLibrary
                               {
                                   Guid = w.Attribute("id").Value,
                                   Title = w.Attribute("title").Value,
                                   RelativePath = w.Attribute("relativePath").Value,
                                   WebId = w.Parent.Attribute("id").Value,
                                   WebUrl = w.Parent.Attribute("url").Value
                               }).ToList();
        }

        /// <summary>
        /// Gets all lists by web id.
        /// </summary>
        /// <param name="webId">The web id.</param>
        /// <param name="fullUrl">The full url.</param>
        /// <returns></returns>
        public List<TopoList> GetAllListsByWebId(string webId, string fullUrl)
        {
            // Filtering and mapping are the same as for libraries, with SiteUrl also read from the
            // grandparent site's title.
            return TopoDocument.Descendants("list")
                               .Where(w => w.Parent.Attribute("id").Value == webId
                                        && w.Parent.Attribute("url").Value == fullUrl)
                               .Select(w => new TopoList
                               {
                                   Guid = w.Attribute("id").Value,
                                   Title = w.Attribute("title").Value,
                                   RelativePath = w.Attribute("relativePath").Value,
                                   WebId = w.Parent.Attribute("id").Value,
                                   WebUrl = w.Parent.Attribute("url").Value,
                    SiteUrl = w.Parent.Parent.Attribute("title").Value,
                               }).ToList();
        }

        /// <summary>
        /// Gets all users by web id.
        /// </summary>
        /// <param name="webId">The web id.</param>
        /// <param name="fullUrl">The full url.</param>
        /// <returns></returns>
        public List<TopoUser> GetAllUsersByWebId(string webId, string fullUrl)
        {
            // l.Parent is the users element, so Parent.Parent is the web whose id and url are
            // compared.
            return TopoDocument.Descendants("user")
                               .Where(l => l.Parent.Parent.Attribute("id").Value == webId
                                        && l.Parent.Parent.Attribute("url").Value == fullUrl)
                               .Select(l => new TopoUser
                               {
                                   DisplayName = l.Attribute("name").Value,
                                   Uid = l.Attribute("uid").Value,
                                   LoginName = l.Attribute("loginName").Value,
                                   WebId = webId,
                                   IsDomainGroup = (l.Attribute("isDomainGroup") == null) ? false : (bool)l.Attribute("isDomainGroup")
                               }).ToList();
        }

        /// <summary>
        /// name is compared with the web's url attribute, not its title, and both values must match
        /// exactly.
        /// </summary>
        public bool ExistWeb(string webId, string name)
        {
            return TopoDocument.Descendants("web")
                               .Any(w => w.Attribute("id").Value == webId && w.Attribute("url").Value == name);
        }
    }
}
