/*
 * Behaves exactly like NoneAccessControlList, except that it reports and persists the BlockAdmins
 * type.
 */
using System;
using DalroFen.Utils;

namespace VelsaLin.Model
{
    public class BlockAdminsAccessControlList : NoneAccessControlList
    {
        public override DalroFen.Utils.AccessControlListType Type
        {
            get { return AccessControlListType.BlockAdmins; }
        }
    }
}
