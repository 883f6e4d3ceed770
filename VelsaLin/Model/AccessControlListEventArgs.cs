/*
 * Event data carrying one access control list item; the parameterless constructor leaves Item
 * null.
 */
using System;

namespace VelsaLin.Model
{
    public class AccessControlListEventArgs : EventArgs
    {
        public AccessControlListEventArgs() : base() { }

        public AccessControlListEventArgs(AccessControlListItem item) : this()
        {
            this.Item = item;
        }

        public AccessControlListItem Item { get; set; }
    }
}
