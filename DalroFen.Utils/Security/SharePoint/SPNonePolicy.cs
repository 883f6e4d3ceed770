/*
 * Grants access when the inherited ACL allows viewing and the request is a view request, or when
 * the request's logon identity is authenticated, and logs each of these inputs first.
 */
using System.Web;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.Log;
using DalroFen.Utils.Extension;

namespace DalroFen.Utils.Security.SharePoint
{
    /// <summary>
    /// 用于进行未加密策略动作
    /// </summary>
    public class SPNonePolicy : SPPolicyBase
    {
        /// <summary>
        /// 获取或设置HttpContext
        /// </summary>
        public HttpContext HttpContext { get; set; }

        /// <summary>
        /// HttpContext must be set before this is called, or the first log line throws
        /// NullReferenceException.
        /// </summary>
        public override bool Authenticate()
        {
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPNonePolicy->Authenticate", "HttpContext.Request.LogonIdentity().IsAuthenticated->" + HttpContext.Request.LogonIdentity().IsAuthenticated);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPIncludeSecurity->Authenticate", "SPWeb.CurrentUser.AllowView->" + this.Acl.AllowView);
            FileLog.WriteDebug(DebugLocation.CommonLibraries, "SPIncludeSecurity->Authenticate", "SPWeb.CurrentUser.IsViewRequest->" + this.IsViewRequest);

            return (this.Acl.AllowView && this.IsViewRequest) || HttpContext.Request.LogonIdentity().IsAuthenticated;
        }
    }
}
