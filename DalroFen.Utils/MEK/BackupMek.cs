/*
 * Declares an internal class BackupMek whose only member is a public parameterless constructor
 * with an empty body.
 */
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using DalroFen.Utils.Log;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DalroFen.Utils.MEK
{
    class BackupMek
    {
        public  BackupMek()
        {
            
        }
    }

   
}
