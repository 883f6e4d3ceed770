// Stand-in for SharePoint's users and groups (SPUser, SPGroup): a site collection's
// <user login name sid siteAdmin siteAuditor domainGroup> and <group id name members> elements
// of the farm file that SP_FARM_FILE names (FarmFile.cs); "members" lists login names, ';'-separated.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPUser
    {
        private readonly SPSite _site;
        private readonly XElement _x;

        internal SPUser(SPSite site, XElement user)
        {
            _site = site;
            _x = user;
        }

        public string LoginName
        {
            get { return (string)_x.Attribute("login") ?? ""; }
        }

        public string Name
        {
            get { return (string)_x.Attribute("name") ?? LoginName; }
        }

        public string Sid
        {
            get { return (string)_x.Attribute("sid") ?? ""; }
        }

        public bool IsSiteAdmin
        {
            get { return FarmFile.Flag(_x, "siteAdmin"); }
        }

        public bool IsSiteAuditor
        {
            get { return FarmFile.Flag(_x, "siteAuditor"); }
        }

        public bool IsDomainGroup
        {
            get { return FarmFile.Flag(_x, "domainGroup"); }
        }

        /// <summary>The site collection's groups whose members include this user.</summary>
        public SPGroupCollection Groups
        {
            get
            {
                return new SPGroupCollection(_site.X.Elements("group").Where(g => FarmFile.Names(g, "members").Contains(LoginName, StringComparer.OrdinalIgnoreCase))
                                                                     .Select(g => new SPGroup(_site, g)));
            }
        }

        /// <summary>Login names match ignoring case and any claims prefix up to the last '|'.</summary>
        internal static bool SameLogin(string a, string b)
        {
            return a.Substring(a.LastIndexOf('|') + 1).Equals(b.Substring(b.LastIndexOf('|') + 1), StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return LoginName;
        }
    }

    public class SPGroup
    {
        private readonly SPSite _site;
        private readonly XElement _x;

        internal SPGroup(SPSite site, XElement group)
        {
            _site = site;
            _x = group;
        }

        public int ID
        {
            get { return (int)_x.Attribute("id"); }
        }

        public string Name
        {
            get { return (string)_x.Attribute("name") ?? ""; }
        }

        public SPUserCollection Users
        {
            get
            {
                string[] members = FarmFile.Names(_x, "members");
                return new SPUserCollection(_site.X.Elements("user").Where(u => members.Contains((string)u.Attribute("login"), StringComparer.OrdinalIgnoreCase))
                                                                    .Select(u => new SPUser(_site, u)));
            }
        }
    }
}
