using System.Web;
using Microsoft.SharePoint;

namespace DalroFen.Utils.Security.SharePoint
{
    /// <summary>
    /// IncludeSecurity、ExcludeSecurity和RbacSecurity的基类
    /// </summary>
    public abstract class SPSpecialPolicyBase : SPPolicyBase
    {
        /// <summary>
        /// 获取或设置HttpContext
        /// </summary>
        public HttpContext HttpContext { get; set; }

        /// <summary>
        /// 获取或设置SPWeb
        /// </summary>
        public SPWeb SPWeb { get; set; }
    }
}
