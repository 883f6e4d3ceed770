/*
 * Manages administrator login records in the KMLogin repository. It checks a name and password,
 * and it counts, lists, inserts, updates and soft-deletes records. A record is live while its
 * DeletedDate converts to DateTime.MinValue, and every read filters on that. Deletion keeps the
 * record and sets DeletedDate to the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.XmlServices
{
    public class KMAdminService : XmlServiceBase
    {
        public Boolean Validate(String userName, String password)
        {            
            // The stored name is lowered but userName is not, so only a lowercase userName can
            // match. The password must match exactly, and deleted records are ignored.
            return UnitOfWork.KMLoginRepository.Any(e =>
                e.Attribute("UserName").Value.ToLower() == userName
                && e.Attribute("Password").Value == password
                && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue
                );
        }
        public Int32 GetCount()
        {
            return UnitOfWork.KMLoginRepository.GetAll(e =>
                e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue).Count();
        }
        public void Insert(String userName, String password, String description)
        {
            // A DeletedDate of MinValue marks the new record as live. No check for an existing
            // UserName is made here.
            KMLogin entity = new KMLogin
            {
                UserName = userName,
                Password = password,
                Description = description,
                CreatedDate = DateTime.Now,
                DeletedDate = DateTime.MinValue
            };
            UnitOfWork.KMLoginRepository.Insert(entity, true);
        }
        public void Update(String userName, String password, String description)
        {
            // Here the name is compared exactly, unlike in Validate and ExistAdmin. A missing or
            // deleted user leaves entity null, and the next line throws.
            KMLogin entity = UnitOfWork.KMLoginRepository.GetOne(e =>
                e.Attribute("UserName").Value == userName
                && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue
                );
            entity.Password = password;
            entity.Description = description;
            UnitOfWork.KMLoginRepository.Update(entity, true);
        }        
        public Boolean ExistAdmin(String userName)
        {
            // Uses the same lowercase rule as Validate, so a mixed-case userName never matches.
            return UnitOfWork.KMLoginRepository.Any(e =>
                e.Attribute("UserName").Value.ToLower() == userName
                && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue
                );
        }        
        public List<KMLogin> GetAll()
        {
            return UnitOfWork.KMLoginRepository.GetAll(e => e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue).ToList();
        }

        public void Delete(Int32 id)
        {
            // An unknown or already deleted id leaves entity null, and the next line throws.
            KMLogin entity = UnitOfWork.KMLoginRepository.GetOne(e => 
                e.Attribute("Id").ToInt() == id
                && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue
                );
            entity.DeletedDate = DateTime.Now;
            UnitOfWork.KMLoginRepository.Delete(entity, true);
        }
        public void Delete(String userName)
        {
            // The name must match exactly and the record must be live; otherwise entity is null
            // and the next line throws.
            KMLogin entity = UnitOfWork.KMLoginRepository.GetOne(e =>
                e.Attribute("UserName").Value == userName
                && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue
                );
            entity.DeletedDate = DateTime.Now;
            UnitOfWork.KMLoginRepository.Delete(entity, true);
        }        
    }
}
