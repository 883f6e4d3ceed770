namespace VelsaLin
{   /// <summary>
    /// Interface to handle users and groups in DalroFen
    /// </summary>
    public interface IUserManager
    {
        /// <summary>
        /// attempts to Authenticate a user in the given domain
        /// </summary>
        /// <param name="userName">Username - might be domain qualified</param>
        /// <param name="password">password</param>
        /// <returns>If TRUE the method authenticated the user, FALSE it does not</returns>
        bool Authenticate(string userName, string password);

        /// <summary>
        /// Checks if a given user is associated with a role
        /// </summary>
        /// <param name="userName">Username - might be domain qualified</param>
        /// <param name="role">Role to check</param>
        /// <returns>if TRUE, the user is associated with this role ,IF False it is not</returns>
        bool IsInRole(string userName, string role);

        /// <summary>
        /// get a list of roles that are associated with this user
        /// </summary>
        /// <param name="userName">Username - might be domain qualified</param>
        /// <returns>a list of names of all roles associated with this user</returns>
        string[] GetRoles(string userName);
    }
}
