/*
 * Replaces the current thread's principal with one whose role checks come either from a role array
 * read once at construction or from the user manager on every call. Attach builds the principal.
 * The constructor itself saves the thread's previous principal into a static field and installs
 * the new one. On the first Attach in the app domain, the principal is also offered as the
 * domain's default thread principal. Detach puts back whichever principal the most recently built
 * instance saved.
 */
using System;
using System.Security.Principal;
using System.Threading;
using DalroFen.Utils;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlRepositories.Domains;
using VelsaLin.Model;

namespace VelsaLin
{
    internal class CustomPrincipal : IPrincipal
    {
        #region Properties

        public IIdentity Identity
        {
            get { return _user; }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// When roles were cached, the cached array is checked with ordinal, case-sensitive ==;
        /// otherwise each call asks the user manager.
        /// </summary>
        public bool IsInRole(string role)
        {
            if (_roles != null)
            {
                return Array.Exists(_roles, delegate(string roleToMatch) { return roleToMatch == role; });
            }
            else
            {
                return _userManager.IsInRole(_user.Name, role);
            }
        }

        public static void Attach(IIdentity user, IUserManager userManager)
        {
            Attach(user, userManager, false);
        }

        public static void Attach(IIdentity user, IUserManager userManager, bool cacheRoles)
        {
            IPrincipal customPrincipal = new CustomPrincipal(user, userManager, cacheRoles);
            // The static flag means only the first Attach tries SetThreadPrincipal, which the
            // runtime accepts once per domain; the flag is set even if that call threw.
            if (!_threadPolicySet)
            {
                AppDomain currentDomain = AppDomain.CurrentDomain;
                try
                {
                    currentDomain.SetThreadPrincipal(customPrincipal);
                }
                catch (System.Security.Policy.PolicyException)
                {
                    // Mono already counts the default principal it made when the constructor read
                    // Thread.CurrentPrincipal; the current thread holds the new principal anyway.
                }
                _threadPolicySet = true;
            }
        }

        public static void Detach()
        {
            Thread.CurrentPrincipal = _oldPrincipal;
        }
        #endregion

        #region Private Methods

        private CustomPrincipal(IIdentity user, IUserManager userManager, bool cacheRoles)
        {
            _oldPrincipal = Thread.CurrentPrincipal;
            _user = user;
            _userManager = userManager;
            if (cacheRoles)
            {
                _roles = _userManager.GetRoles(user.Name);
            }
            Thread.CurrentPrincipal = this;
        }
        #endregion

        #region Vars

        private static IPrincipal _oldPrincipal;
        private static bool _threadPolicySet;
        private readonly string[] _roles;
        private readonly IIdentity _user;
        private readonly IUserManager _userManager;
        #endregion
    }


}
