/*
 * Provides create, read, update, delete and name-check operations for access lists through the
 * shared UnitOfWork repositories. A list counts as live while its DeletedDate is
 * DateTime.MinValue. GetAll and Delete look only at live lists, and deleting a list also deletes
 * its live AccessUser records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlRepositories.Repositories;
using DalroFen.Utils.XmlServices;

namespace DalroFen.Utils.XmlServices
{
    public class AccessListService : XmlServiceBase
    {
        public List<AccessList> GetAll()
        {
			// Sorted by Name with the default string comparer, so the order follows the current
			// culture.
			return UnitOfWork.AccessListRepository.GetAll(e => e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue).OrderBy(d => d.Name).ToList();
        }

        public void Insert(string name, AccessControlListType type, AccessControlPolicyType inclusion = AccessControlPolicyType.InclusionPolicy)
        {
            // New lists start unused and live; a DeletedDate of DateTime.MinValue is what the
            // filter in GetAll selects.
            AccessList accessList = new AccessList()
            {
				Name = name,
				Type = type,
				CreatedDate = DateTime.Now,
				InUse = false,
				Inclusion = inclusion,
				DeletedDate = DateTime.MinValue
            };

			UnitOfWork.AccessListRepository.Insert(accessList, true);
        }


        public void Delete(int id)
        {
			AccessList accessList = UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == id && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue);
			UnitOfWork.AccessListRepository.Delete(accessList, true);
			// Users are matched by AccessListId after the list itself has been passed to Delete,
			// and each one is then deleted in turn.
			List<AccessUser> accessUsers = UnitOfWork.AccessUserRepository.GetAll(u => u.Attribute("AccessListId").ToInt() == accessList.Id && u.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue).ToList();
            foreach (AccessUser accessUser in accessUsers)
            {
				UnitOfWork.AccessUserRepository.Delete(accessUser, true);
            }
        }

		public AccessList Update(int id, string name, AccessControlListType type)
        {
			// The lookup uses the Id alone, so a deleted list can also be updated. Every field
			// except Name and Type is copied from the stored entity, so Update does not reset
			// them.
			AccessList entity = UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
			AccessList accessList = new AccessList()
			{
				Name = name,
				Type = type,
				Id = entity.Id,
				DeletedDate = entity.DeletedDate,
				Inclusion = entity.Inclusion,
				InUse = entity.InUse,
				UserSourceType = entity.UserSourceType,
				CreatedDate = entity.CreatedDate
			};

			UnitOfWork.AccessListRepository.Update(accessList, true);
			return entity;
        }

        public bool Exist(string name)
        {
			// ToLower makes the match case-insensitive, so "Finance" equals "FINANCE". There is no
			// DeletedDate filter, so a deleted list's name still counts, and a null name throws.
			return UnitOfWork.AccessListRepository.Any(e => e.Attribute("Name").Value.ToLower() == name.ToLower());
        }
    }
}
