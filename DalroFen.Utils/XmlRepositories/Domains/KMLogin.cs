/*
 * A plain entity for a login record: numeric id, user name, password, description, and creation
 * and deletion timestamps, with no validation or behaviour of its own.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using DalroFen.Utils.XmlRepositories;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories;
using DalroFen.Utils.XmlRepositories.Repositories.XmlImplements;
using DalroFen.Utils.XmlRepositories.Repositories.Provider;
using DalroFen.Utils.XmlServices;
using System.Xml.Serialization;
namespace DalroFen.Utils.XmlRepositories.Domains
{
    public class KMLogin
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Description { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime DeletedDate { get; set; }
    }
}
