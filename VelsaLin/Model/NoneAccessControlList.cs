/*
 * Wraps one AccessList record, and its properties read and write that record directly. Load
 * replaces the record with the one whose Id matches. Delete removes the record through the
 * repository only when its Id is positive. PersistChanges writes the virtual Type into the record
 * and inserts the record only if it was not obtained through Load. A loaded record is returned
 * without any repository call. Subclasses change the persisted type by overriding Type.
 */
using System;
using DalroFen.Utils;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlRepositories;
using DalroFen.Utils.XmlRepositories.Domains;

namespace VelsaLin.Model
{
    public class NoneAccessControlList : IAccessControlList
    {
        #region Private Declarations
        /// <summary>
        /// This field is static, so the first instance of any subclass to read UnitOfWork creates
        /// it, and every later instance reuses it.
        /// </summary>
        private static UnitOfWork _unitOfWork;
        private bool _wasLoaded;
        private AccessList _internalACL = new AccessList();

        #endregion Private Declarations
        #region Properties
        public UnitOfWork UnitOfWork
        {
            get
            {
                if (_unitOfWork == null)
                {
                    _unitOfWork = new UnitOfWork();
                }
                return _unitOfWork;
            }
        }

        public int ID
        {
            get { return _internalACL.Id; }
            set { _internalACL.Id = value; }
        }

        public string Name
        {
            get { return _internalACL.Name; }
            set { _internalACL.Name = value; }
        }

        public bool InUse
        {
            get { return _internalACL.InUse; }
            set { _internalACL.InUse = value; }
        }

        public virtual DalroFen.Utils.AccessControlListType Type
        {
            get { return AccessControlListType.None; }
        }

        public AccessControlPolicyType PolicyType
        {
            get { return _internalACL.Inclusion; }
            set { _internalACL.Inclusion = value; }
        }

        public DateTime CreatedDate
        {
            get { return _internalACL.CreatedDate; }
            set { _internalACL.CreatedDate = value; }
        }

        public DateTime DeletedDate
        {
            get { return _internalACL.DeletedDate; }
            set { _internalACL.DeletedDate = value; }
        }

        #endregion
        #region Methods
        public void Load(int id)
        {
            _internalACL = UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == id);
            _wasLoaded = true;
        }

        public void Delete()
        {
            if (_internalACL.Id > 0)
            {
                UnitOfWork.AccessListRepository.Delete(_internalACL, true);
            }
        }

        public AccessList PersistChanges()
        {
            // This overwrites any value set by ChangeType, so the Type override wins at persist
            // time.
            _internalACL.Type = Type;
            if (!_wasLoaded)
            {
                UnitOfWork.AccessListRepository.Insert(_internalACL, true);
            }
            return _internalACL;
        }

        public void ChangeType(AccessControlListType type)
        {
            _internalACL.Type = type;
        }

        #endregion
    }
}
