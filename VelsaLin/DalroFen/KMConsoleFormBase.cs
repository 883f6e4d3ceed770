/*
 * A Windows Forms base form that gives derived forms eight service objects through read-only
 * properties. Each property builds its service on the first read and caches it in a private field,
 * so later reads on the same form get that same object. The fields are per instance, so each form
 * has its own set of services. Nothing here disposes or resets them.
 */
using System.Windows.Forms;
using DalroFen;
using DalroFen.Utils.XmlServices;

namespace DalroFen
{
    public class KMConsoleFormBase : Form
    {
        #region Private Declarations
        /// <summary>
        /// These fields stay null until the matching property is first read. Code inside the class
        /// should go through the properties, because reading a field directly before then returns
        /// null.
        /// </summary>
        private KMAdminService _adminService;
        private AccessListService _accessListService;
        private LogService _logService;
        private KeyService _keyService;
        private PortalService _portalService;
        private PolicyService _policyService;
        private SPContactService _spContactService;
        private TopoService _topoService;

        #endregion Private Declarations
        #region Properties
        public KMAdminService AdminService
        {
            get
            {
                // The null check makes creation happen once per form. The first get builds a
                // KMAdminService and every later get returns that same object.
                if (_adminService == null)
                {
                    _adminService = new KMAdminService();
                }
                return _adminService;
            }
        }

        public AccessListService AccessListService
        {
            get
            {
                if (_accessListService == null)
                {
                    _accessListService = new AccessListService();
                }
                return _accessListService;
            }
        }

        public KeyService KeyService
        {
            get
            {
                if (_keyService == null)
                {
                    _keyService = new KeyService();
                }
                return _keyService;
            }
        }

        public LogService LogService
        {
            get
            {
                if (_logService == null)
                {
                    _logService = new LogService();
                }
                return _logService;
            }
        }

        public PolicyService PolicyService
        {
            get
            {
                if (_policyService == null)
                {
                    _policyService = new PolicyService();
                }
                return _policyService;
            }
        }

        public PortalService PortalService
        {
            get
            {
                if (_portalService == null)
                {
                    _portalService = new PortalService();
                }
                return _portalService;
            }
        }

        public SPContactService SPContactService
        {
            get
            {
                if (_spContactService == null)
                {
                    _spContactService = new SPContactService();
                }
                return _spContactService;
            }
        }

        public TopoService TopoService
        {
            get
            {
                // Same create-on-first-read pattern as the properties above. Repeated reads return
                // one TopoService.
                if (_topoService == null)
                {
                    _topoService = new TopoService();
                }
                return _topoService;
            }
        }

        #endregion
    }
}
