/*
 * Models a portal entry that links an item, identified by ItemGuid and Type, to an access list and
 * a policy through their ids. AccessList and Policy are looked up through UnitOfWork repositories
 * on every read, and PolicyName and AccessListName read through them. ACLKey loads the topology
 * XML file on each read, finds the element for ItemGuid by its id and builds a '#'-separated key
 * from that element and its ancestors. Unknown Type values, unmatched ids and load or lookup
 * failures inside the try blocks give an empty string.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.XmlServices;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    public class Portal : XmlServiceBase
    {
        public int Id { get; set; }
        public int AccessId { get; set; }
        public int PolicyId { get; set; }
        public int Type { get; set; }
        public Guid ItemGuid { get; set; }
        public string Name { get; set; }
        public DateTime DeletedDate { get; set; }
        public DateTime CreatedDate { get; set; }
        public bool IncludeSub { get; set; }
        public bool Active { get; set; }
        public bool AllowView { get; set; }

        public AccessList AccessList
        {
            get
            {
                // Matches on the access list element's Id attribute. Nothing is cached, so every
                // read runs the query again.
                return UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == AccessId);
            }
        }

        public Policy Policy
        {
            get
            {
                return UnitOfWork.PolicyRepository.GetOne(e => e.Attribute("Id").ToInt() == PolicyId);
            }
        }

        public string PolicyName
        {
            // Each read goes through the Policy property, so the repository is queried again.
            get { return Policy.PolicyName; }
        }

        public string AccessListName
        {
            get { return AccessList.Name; }
        }

        public string ACLKey
        {
            get
            {
                // Five-part format used by the library and list cases. The site collection case
                // builds a four-part key instead.
                string keyFormat = "{0}#{1}#{2}#{3}#{4}";
                switch (Type)
                {
                    // Type 0: ItemGuid names a siteCollection element, and the key is taken from
                    // that element's parent.
                    case 0:
                        XElement webElement = null;
                        try
                        {
                            // Ids are compared after lowercasing both sides, so the case used in
                            // the file does not matter. SingleOrDefault throws if more than one
                            // element matches. If none match, .Parent is read from null and that
                            // also throws. Both exceptions are caught below, leaving webElement
                            // null.
                            webElement = XElement.Load(CPRegistry.InstalledDirPath + XmlFileNames.TOPO)
                                .Descendants("siteCollection")
                                .SingleOrDefault(element => element.Attribute("id").Value.ToLower() == ItemGuid.ToString().ToLower())
                                .Parent;
                        }
                        catch (Exception ex)
                        {
                            FileLog.WriteDebug(DebugLocation.CommonLibraries, "DalroFen.Utils.XmlRepositories.Domains.Portal", "ACLKey->Exception->" + ex);
                        }
                        if (webElement != null)
                        {
                            // The third part is the literal "empty". For parent guid "W", ItemGuid
                            // g and Name "Sales" the key is "W#g#empty#Sales".
                            return string.Format("{0}#{1}#{2}#{3}", webElement.Attribute("guid").Value, ItemGuid, "empty", Name);
                        }
                        return string.Empty;

                    // Type 1: ItemGuid names a library element. If no element matches,
                    // libraryElement stays null and an empty string is returned.
                    case 1:
                        XElement libraryElement = null;
                        try
                        {
                            libraryElement = XElement.Load(CPRegistry.InstalledDirPath + XmlFileNames.TOPO)
                                .Descendants("library")
                                .SingleOrDefault(element => element.Attribute("id").Value.ToLower() == ItemGuid.ToString().ToLower());
                        }
                        catch (Exception ex)
                        {
                            FileLog.WriteDebug(DebugLocation.CommonLibraries, "DalroFen.Utils.XmlRepositories.Domains.Portal", "ACLKey->Exception->" + ex);
                        }
                        if (libraryElement != null)
                        {
                            // The parts are the grandparent's guid, the parent's id, the library's
                            // id, its relativePath and Name, for example "G#P#L#/docs#Sales".
                            // These lookups are outside the try, so a missing attribute or
                            // ancestor throws to the caller.
                            return string.Format(keyFormat,
                                                 libraryElement.Parent.Parent.Attribute("guid").Value,
                                                 libraryElement.Parent.Attribute("id").Value,
                                                 libraryElement.Attribute("id").Value,
                                                 libraryElement.Attribute("relativePath").Value,
                                                 Name);
                        }
                        return string.Empty;

                    // Type 2 uses the same lookup and key layout as Type 1, but for list elements.
                    case 2:
                        XElement listElement = null;
                        try
                        {
                            listElement = XElement.Load(CPRegistry.InstalledDirPath + XmlFileNames.TOPO)
                                .Descendants("list")
                                .SingleOrDefault(element => element.Attribute("id").Value.ToLower() == ItemGuid.ToString().ToLower());
                        }
                        catch (Exception ex)
                        {
                            FileLog.WriteDebug(DebugLocation.CommonLibraries, "DalroFen.Utils.XmlRepositories.Domains.Portal", "ACLKey->Exception->" + ex);
                        }
                        if (listElement != null)
                        {
                            return string.Format(keyFormat,
                                                 listElement.Parent.Parent.Attribute("guid").Value,
                                                 listElement.Parent.Attribute("id").Value,
                                                 listElement.Attribute("id").Value,
                                                 listElement.Attribute("relativePath").Value,
                                                 Name);
                        }
                        return string.Empty;

                    // Any Type other than 0, 1 or 2 has no key.
                    default:
                        return string.Empty;
                }
            }
        }
    }
}
