/*
 * Reads and changes AccessUser records through the UnitOfWork repository from XmlServiceBase. A
 * record whose DeletedDate converts to DateTime.MinValue is treated as live, and deletion is
 * marked by setting DeletedDate. It also holds a one-off migration that rewrites the name fields
 * of every stored user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DalroFen.Utils.XmlRepositories;
using DalroFen.Utils.XmlRepositories.Domains;
using System.Data;
using System.Data.OleDb;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
namespace DalroFen.Utils.XmlServices
{
    public class AccessUserService : XmlServiceBase
    {
        public List<AccessUser> GetAll()
        {
            // Only live users are returned, ordered by UserLoginName after filtering.
            return UnitOfWork.AccessUserRepository.GetAll(e => e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue).OrderBy(d => d.UserLoginName).ToList();
        }
        public AccessUser GetById(Int32 id)
        {
            // Looks up by Id without the DeletedDate check, so soft-deleted users are returned
            // too.
            return UnitOfWork.AccessUserRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
        }
        public void Update(Int32 id, Int32 accessListId, string userId, string userLoginName, string location, string userName, string userType)
        {
            var accessUser = UnitOfWork.AccessUserRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
            // An unknown id is reported with CPException before any field is touched. Deleted
            // records still match and can be updated.
            if(accessUser == null)
            {
                throw new CPException("The AccessUser have id equal " + id + " doesn't exist.");
            }
            accessUser.AccessListId = accessListId;
            accessUser.UserId = userId;
            accessUser.UserLoginName = userLoginName;
            accessUser.Location = location;
            accessUser.UserName = userName;
            accessUser.UserType = userType;
            UnitOfWork.AccessUserRepository.Update(accessUser, true);
        }
        public void Delete(Int32 id)
        {
            // Only a live record matches. An id that is unknown or already deleted leaves entity
            // null, and the next line throws NullReferenceException.
            AccessUser entity = UnitOfWork.AccessUserRepository.GetOne(e => e.Attribute("Id").ToInt() == id && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue);
            entity.DeletedDate = DateTime.Now;
            UnitOfWork.AccessUserRepository.Delete(entity, true);
        }
        public void UpgradeFrom172To180()
        {
            // GetAll is called without a filter, so deleted users are migrated as well.
            var accessUsers = UnitOfWork.AccessUserRepository.GetAll();
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "AccessListUserService->UpgradeFrom172To180", "Total users have to upgrade->" + accessUsers.Count());
            foreach (var accessUser in accessUsers)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "AccessListUserService->UpgradeFrom172To180", "Upgrade user->" + accessUser.UserLoginName);
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "AccessListUserService->UpgradeFrom172To180", "Before upgrade");
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "AccessListUserService->UpgradeFrom172To180", "accessUser.UserLoginName->" + accessUser.UserLoginName);
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "AccessListUserService->UpgradeFrom172To180", "accessUser.UserName->" + accessUser.UserName);
                //Prepare for upgrade from V1.7.2 to V1.8.0
                accessUser.UserLoginName = accessUser.UserName;                
                // For example, Location DOM and UserName jdoe become UserLoginName jdoe and
                // UserName DOM\jdoe. A second run would give DOM\DOM\jdoe, so the method must run
                // only once per data set.
                accessUser.UserName = String.Format("{0}\\{1}", accessUser.Location, accessUser.UserName);
                UnitOfWork.AccessUserRepository.Update(accessUser, true);
                
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "AccessListUserService->UpgradeFrom172To180", "After upgrade");
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "AccessListUserService->UpgradeFrom172To180", "accessUser.UserLoginName->" + accessUser.UserLoginName);
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "AccessListUserService->UpgradeFrom172To180", "accessUser.UserName->" + accessUser.UserName);                
            }
        }        
    }
}
