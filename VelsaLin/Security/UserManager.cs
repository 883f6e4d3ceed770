using System;
using DalroFen.Utils.XmlServices;

namespace VelsaLin.Security
{
    public class UserManager : IUserManager
    {
        /// <summary>
        /// The one role the console knows: every admin in the KM's admin store holds it.
        /// </summary>
        public const string AdministratorRole = "Administrator";

        public bool Authenticate(string userName, string password)
        {
            return new KMAdminService().Validate(userName, password);
        }

        public bool IsInRole(string userName, string role)
        {
            return Array.IndexOf(GetRoles(userName), role) >= 0;
        }

        public string[] GetRoles(string userName)
        {
            return new KMAdminService().ExistAdmin(userName.ToLower()) ? new[] { AdministratorRole } : new string[0];
        }
    }
}
