using DalroFen.Utils.XmlServices;
using DalroFen.Utils.XmlRepositories.Domains;

namespace VelsaLin.Security
{
    public class UserManager : IUserManager
    {
        public bool Authenticate(string userName, string password)
        {
            KMAdminService mekUser = new KMAdminService();
            return mekUser.Validate(userName, password);
        }
    }
}
