// Stand-in for SharePoint's object collections (SPWebCollection, SPListCollection,
// SPUserCollection, SPGroupCollection; SPFileCollection is in SPFile.cs): each holds the objects
// read from the farm file (FarmFile.cs) when it was asked for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Enumerable as IEnumerable&lt;T&gt; in this stub, so LINQ works on it directly, unlike
    /// SharePoint's abstract SPBaseCollection, which implements only the non-generic ICollection
    /// and IEnumerable and needs Cast&lt;T&gt;() first.
    /// </summary>
    public class SPBaseCollection<T> : IEnumerable<T>
    {
        private readonly List<T> _items;

        internal SPBaseCollection(IEnumerable<T> items)
        {
            _items = items.ToList();
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPWebCollection : SPBaseCollection<SPWeb>
    {
        internal SPWebCollection(IEnumerable<SPWeb> webs) : base(webs)
        {
        }
    }

    public class SPListCollection : SPBaseCollection<SPList>
    {
        internal SPListCollection(IEnumerable<SPList> lists) : base(lists)
        {
        }

        public SPList this[Guid uniqueID]
        {
            get
            {
                SPList list = this.FirstOrDefault(l => l.ID == uniqueID);
                if (list == null)
                {
                    throw new ArgumentException("No list " + uniqueID + " in this web.");
                }
                return list;
            }
        }
    }

    public class SPUserCollection : SPBaseCollection<SPUser>
    {
        internal SPUserCollection(IEnumerable<SPUser> users) : base(users)
        {
        }
    }

    public class SPGroupCollection : SPBaseCollection<SPGroup>
    {
        internal SPGroupCollection(IEnumerable<SPGroup> groups) : base(groups)
        {
        }
    }
}
