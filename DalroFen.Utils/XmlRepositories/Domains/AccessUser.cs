/*
 * Plain data record for one user entry of an access list, linked through AccessListId and holding
 * login, name, type, location and creation and deletion dates.
 */
using System;

namespace DalroFen.Utils.XmlRepositories.Domains
{
    public class AccessUser
    {
        public int Id { get; set; }
        public int AccessListId { get; set; }
        public string UserId { get; set; }

        public string UserLoginName { get; set; }

        public DateTime DeletedDate { get; set; }

        public DateTime CreatedDate { get; set; }

        public string Location { get; set; }
            
        public string UserName { get; set; }

        public string UserType {get;set;}
    }
}
