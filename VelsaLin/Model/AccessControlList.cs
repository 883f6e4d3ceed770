/*
 * An abstract access control list model that keeps three lists: the persisted user and group
 * entries (Items), the candidate locations (Locations) and the candidate entries for one location
 * (DomainItems). Subclasses fill these through Load, LoadLocations and LoadDomainItemsWorker.
 * LoadDomainItems runs the worker on a thread-pool thread, and the completion event is posted back
 * to the caller's synchronization context. PersistChanges either inserts the list record and one
 * user record per item, or updates the record and compares stored users with Items by their
 * "uid;#login" value. All repository access goes through a single static UnitOfWork.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Remoting.Messaging;

using DalroFen.Utils;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlRepositories;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.Extension;
using DalroFen.Utils.XmlServices;

using DalroFen.Utils.XmlRepositories.Repositories;

namespace VelsaLin.Model
{
    public abstract class AccessControlList : IAccessControlList
    {
        /// <summary>
        /// Static, so every instance of every subclass shares the same unit of work and its
        /// repositories; the getter creates it on first access.
        /// </summary>
        private static UnitOfWork _unitOfWork;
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

        protected AccessControlList()
        {

        }

        #region Properties

        /// <summary>
        /// Candidate entries for the selected location, filled by LoadDomainItemsWorker.
        /// LoadDomainItems clears it before each background load.
        /// </summary>
        protected List<AccessControlListItem> _domainItems;
        public List<AccessControlListItem> DomainItems
        {
            get
            {
                if (_domainItems == null)
                {
                    _domainItems = new List<AccessControlListItem>();
                }
                return _domainItems;
            }
        }

        /// <summary>
        /// The entries that Save and Update write out. Each DataValue has the form "uid;#login",
        /// and AddItem keeps the values unique.
        /// </summary>
        protected List<AccessControlListItem> _items;
        public List<AccessControlListItem> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new List<AccessControlListItem>();
                }
                return _items;
            }
        }

        /// <summary>
        /// SetSelectedLocation keeps at most one entry marked Selected. LoadDomainItemsWorker reads
        /// that entry.
        /// </summary>
        protected List<LocationItem> _locations;
        public List<LocationItem> Locations
        {
            get
            {
                if (_locations == null)
                {
                    _locations = new List<LocationItem>();
                }
                return _locations;
            }
            set { _locations = value; }
        }

        public int ID { get; set; }

        /// <summary>
        /// Fixed for this class; Save and Update write it into the stored record's Type.
        /// </summary>
        public AccessControlListType Type
        {
            get { return AccessControlListType.SpecifyUsers; }
        }

        public DataSourceType UserSourceType { get; set; }

        private AccessControlPolicyType _policyType;
        public AccessControlPolicyType PolicyType
        {
            get { return _policyType; }
            set { _policyType = value; }
        }

        public bool InUse { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// DateTime.MinValue means "not set"; Save replaces it with DateTime.Now.
        /// </summary>
        private DateTime _createdDate = DateTime.MinValue;
        public DateTime CreatedDate
        {
            get { return _createdDate; }
            set { _createdDate = value; }
        }
        /// <summary>
        /// Stored records count as live only while DeletedDate equals DateTime.MinValue, and every
        /// lookup here filters on that.
        /// </summary>
        private DateTime _deletedDate = DateTime.MinValue;
        public DateTime DeletedDate
        {
            get { return _deletedDate; }
            set { _deletedDate = value; }
        }
        /// <summary>
        /// Starts true, so PersistChanges inserts. The Load shown below does not change it.
        /// </summary>
        private bool _isNew = true;
        public bool IsNew { get { return _isNew; } set { _isNew = value; } }

        #endregion

        #region Events

        public event EventHandler<AccessControlListEventArgs> AccessControlListItemAdded;
        protected void OnAccessControlListItemAdded(AccessControlListItem item)
        {
            if (AccessControlListItemAdded != null)
            {
                AccessControlListItemAdded(this, new AccessControlListEventArgs(item));
            }
        }

        public event AsyncCompletedEventHandler LoadDomainItemsCompleted;
        /// <summary>
        /// Runs through AsyncOperation.PostOperationCompleted, so handlers execute on the context
        /// that called LoadDomainItems, for example a WinForms UI thread.
        /// </summary>
        public void OnDomainLoadComplete(AsyncCompletedEventArgs e)
        {
            if (LoadDomainItemsCompleted != null)
            {
                LoadDomainItemsCompleted(this, e);
            }
        }

        #endregion

        #region Abstract Methods
        public abstract void Load(int id);
        public abstract void LoadLocations();
        /// <summary>
        /// Invoked on a background thread by LoadDomainItems and expected to fill DomainItems.
        /// Anything it throws becomes the Error of the completed event.
        /// </summary>
        public abstract void LoadDomainItemsWorker();
        #endregion

        #region Methods
        /// <summary>
        /// An ID of 0 or less means the list was never stored, so nothing is looked up. Only a live
        /// record with this ID is passed to the repository.
        /// </summary>
        public virtual void Delete()
        {
            if (this.ID > 0)
            {
                AccessList accessList = this.UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == this.ID && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue);
                if (accessList != null)
                {
                    this.UnitOfWork.AccessListRepository.Delete(accessList, true);
                }
            }
        }

        public AccessList PersistChanges()
        {
            return IsNew ? Save() : Update();
        }

        /// <summary>
        /// Nothing changes when the item is not in Locations, judged by Contains. Otherwise the
        /// current selection is cleared first, which keeps a single selection. The location marked
        /// is the first one whose DataValue matches.
        /// </summary>
        public void SetSelectedLocation(LocationItem item)
        {
            if (Locations.Contains(item))
            {
                var selected = Locations.Find(l => l.Selected);
                if (selected != null)
                {
                    selected.Selected = false;
                }
                Locations.Find(t => t.DataValue == item.DataValue).Selected = true;
            }
        }

        public LocationItem GetSelectedLocation()
        {
            return Locations.Find(l => l.Selected);
        }

        private readonly object _syncRoot = new object();
        /// <summary>
        /// Clearing before the worker starts keeps entries from an earlier location out of the new
        /// result.
        /// </summary>
        public void LoadDomainItems()
        {
            DomainItems.Clear();
            LoadDomainItemsWorkerDelegate worker = new LoadDomainItemsWorkerDelegate(LoadDomainItemsWorker);
            AsyncCallback completedCallback = new AsyncCallback(LoadDomainItemsCompletedCallback);

            AsyncOperation async;
            lock (_syncRoot)
            {
                // CreateOperation captures the current SynchronizationContext. The callback later
                // uses it to raise LoadDomainItemsCompleted on the calling thread.
                async = AsyncOperationManager.CreateOperation(null);
                worker.BeginInvoke(completedCallback, async);
            }
        }

        /// <summary>
        /// A named delegate type is needed so BeginInvoke and EndInvoke can run the worker
        /// asynchronously.
        /// </summary>
        private delegate void LoadDomainItemsWorkerDelegate();
        private void LoadDomainItemsCompletedCallback(IAsyncResult ar)
        {
            // The AsyncResult gives back the delegate instance that BeginInvoke ran. AsyncState is
            // the AsyncOperation passed as state in LoadDomainItems.
            LoadDomainItemsWorkerDelegate worker = (LoadDomainItemsWorkerDelegate)((AsyncResult)ar).AsyncDelegate;
            AsyncOperation async = (AsyncOperation)ar.AsyncState;
            // EndInvoke rethrows any exception from the worker, such as the "No locations were
            // selected" one; the completed event then carries it as its error.
            Exception error = null;
            try
            {
                worker.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // Never reports a cancellation. An early return in the worker also ends here with no
            // error, leaving DomainItems empty.
            AsyncCompletedEventArgs completedArgs = new AsyncCompletedEventArgs(error, false, null);
            // Posts the completion to the captured context and ends the AsyncOperation, which
            // allows only one completion.
            async.PostOperationCompleted(e => OnDomainLoadComplete((AsyncCompletedEventArgs)e), completedArgs);
        }

        /// <summary>
        /// The list record is inserted first because each user record needs the Id returned by
        /// Insert.
        /// </summary>
        public virtual AccessList Save()
        {
            AccessList accessList = new AccessList()
                {
                    Name = Name,
                    InUse = InUse,
                    Type = Type,
                    UserSourceType = UserSourceType,
                    CreatedDate = CreatedDate.Equals(DateTime.MinValue) ? DateTime.Now : CreatedDate,
                    Inclusion = PolicyType,
                    DeletedDate = DateTime.MinValue
                };
            accessList = UnitOfWork.AccessListRepository.Insert(accessList, true);
            foreach (var item in Items)
            {
                AccessUser user = new AccessUser();
                user.UserName = item.DisplayName;
                // DataValue "7;#login" gives UserId "7" and UserLoginName "login". A value without
                // ";#" has no index 1 and throws, and parts after a second separator are dropped.
                user.UserId = item.DataValue.Split(new[] { ";#" }, StringSplitOptions.None)[0];
                user.UserLoginName = item.DataValue.Split(new[] { ";#" }, StringSplitOptions.None)[1];
                user.Location = item.Location;
                user.CreatedDate = DateTime.Now;
                user.AccessListId = accessList.Id;
                user.DeletedDate = DateTime.MinValue;
                user.UserType = item.UserType.ToString();
                UnitOfWork.AccessUserRepository.Insert(user, true);
            }
            return accessList;
        }

        /// <summary>
        /// Needs a live record with this ID, since aclOld.Id is read without a null check. The
        /// stored Id, CreatedDate and DeletedDate are kept, the other fields come from this object,
        /// and the method returns the record as read before the update.
        /// </summary>
        public virtual AccessList Update()
        {
            FileLog.WriteDebug(DebugLocation.KMConsole, "AccessControlList->Update", "ID->" + this.ID);
            var aclOld = UnitOfWork.AccessListRepository.GetOne(e => e.Attribute("Id").ToInt() == this.ID && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue);
            FileLog.WriteDebug(DebugLocation.KMConsole, "AccessControlList->Update", "aclOld->" + aclOld);
            AccessList aclNew = new AccessList()
            {
                Name = Name,
                Type = Type,
                Id = aclOld.Id,
                DeletedDate = aclOld.DeletedDate,
                Inclusion = PolicyType,
                InUse = InUse,
                UserSourceType = UserSourceType,
                CreatedDate = aclOld.CreatedDate
            };
            UnitOfWork.AccessListRepository.Update(aclNew, true);

            List<AccessUser> userToBeDeleted = new List<AccessUser>();

            // Removes stored users whose "UserId;#UserLoginName" matches no DataValue in Items.
            // They are gathered first and deleted after the loop, so the repository does not
            // change while its query results are being enumerated.
            foreach (AccessUser user in UnitOfWork.AccessUserRepository.GetAll(e => e.Attribute("AccessListId").ToInt() == aclNew.Id && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue))
            {
                if (Items.Find(u =>
                        u.DataValue == string.Format("{0};#{1}", user.UserId, user.UserLoginName)) ==
                    null)
                    userToBeDeleted.Add(user);
            }

            foreach (AccessUser user in userToBeDeleted)
            {
                UnitOfWork.AccessUserRepository.Delete(user, true);
            }


            // Inserts items that have no live stored user for this list. With stored {1;#a, 2;#b}
            // and Items {2;#b, 3;#c}, 1 is deleted, 3 is inserted and 2 is left as it was, keeping
            // its stored Location and UserType.
            foreach (var user in Items)
            {
                if (UnitOfWork.AccessUserRepository.GetOne(e => e.Attribute("AccessListId").ToInt() == aclNew.Id && string.Format("{0};#{1}", e.Attribute("UserId").Value, e.Attribute("UserLoginName").Value) == user.DataValue && e.Attribute("DeletedDate").ToDateTime() == DateTime.MinValue) == null)
                {
                    var newUser = new AccessUser();
                    newUser.Location = user.Location;
                    newUser.UserId = user.DataValue.Split(new[] { ";#" }, StringSplitOptions.None)[0];
                    newUser.UserLoginName = user.DataValue.Split(new[] { ";#" }, StringSplitOptions.None)[1];
                    newUser.CreatedDate = DateTime.Now;
                    newUser.UserName = user.DisplayName;
                    newUser.DeletedDate = DateTime.MinValue;
                    newUser.AccessListId = aclNew.Id;
                    newUser.UserType = user.UserType.ToString();
                    UnitOfWork.AccessUserRepository.Insert(newUser, true);
                }
            }

            return aclOld;
        }

        /// <summary>
        /// Returns false, and leaves Items unchanged, when an item with the same DataValue is
        /// already present.
        /// </summary>
        public bool AddItem(AccessControlListItem item)
        {
            bool result = false;
            if (!Items.Exists(i => i.DataValue == item.DataValue))
            {
                result = true;
                Items.Add(item);
            }
            return result;
        }

        #endregion
    }
}
