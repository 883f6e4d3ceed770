namespace DalroFen.Utils.Resources {
    /// <summary>
    ///   一個強型別的資源類別，用於查詢當地語系化的字串等等。
    /// </summary>
    // 這個類別是自動產生的，透過 StronglyTypedResourceBuilder
    // 類別透過像是 ResGen 或 Visual Studio 的工具。
    // 若要加入或移除成員，請編輯您的 .ResX 檔，然後重新執行 ResGen
    // (利用 /str 選項)，或重建 VS 專案。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class SPResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal SPResource() {
        }
        
        /// <summary>
        ///   傳回這個類別使用的快取的 ResourceManager 執行個體。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DalroFen.Utils.Resources.SPResource", typeof(SPResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   覆寫當前執行緒的 CurrentUICulture 屬性，對
        ///   所有資源查閱執行緒。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AuthenticationFailedMessage {
            get {
                return ResourceManager.GetString("AuthenticationFailedMessage", resourceCulture);
            }
        }
        
        public static string ConfirmSaveConfig {
            get {
                return ResourceManager.GetString("ConfirmSaveConfig", resourceCulture);
            }
        }
        
        public static string ConfirmShowAgentService {
            get {
                return ResourceManager.GetString("ConfirmShowAgentService", resourceCulture);
            }
        }
        
        public static string ConfirmSPServiceConfigurationAfterInstallationMessage {
            get {
                return ResourceManager.GetString("ConfirmSPServiceConfigurationAfterInstallationMessage", resourceCulture);
            }
        }
        
        public static string DefaultCustomer {
            get {
                return ResourceManager.GetString("DefaultCustomer", resourceCulture);
            }
        }
        
        public static string InsufficientLocalAdministratorRoleMessage {
            get {
                return ResourceManager.GetString("InsufficientLocalAdministratorRoleMessage", resourceCulture);
            }
        }
        
        public static string InsufficientSharePointFarmAdministratorRoleMessage {
            get {
                return ResourceManager.GetString("InsufficientSharePointFarmAdministratorRoleMessage", resourceCulture);
            }
        }
        
        public static string NoWifPackError {
            get {
                return ResourceManager.GetString("NoWifPackError", resourceCulture);
            }
        }
        
        public static string PasswordRequiredMessage {
            get {
                return ResourceManager.GetString("PasswordRequiredMessage", resourceCulture);
            }
        }
        
        public static string ProductName {
            get {
                return ResourceManager.GetString("ProductName", resourceCulture);
            }
        }
        
        public static string RenewKeystates {
            get {
                return ResourceManager.GetString("RenewKeystates", resourceCulture);
            }
        }
        
        public static string ServiceDescription {
            get {
                return ResourceManager.GetString("ServiceDescription", resourceCulture);
            }
        }
        
        public static string ServiceName {
            get {
                return ResourceManager.GetString("ServiceName", resourceCulture);
            }
        }
        
        public static string SPAgentConfigurationFormIntroduction {
            get {
                return ResourceManager.GetString("SPAgentConfigurationFormIntroduction", resourceCulture);
            }
        }
        
        public static string SPAgentConfigurationFormSpecifyUserTooltip {
            get {
                return ResourceManager.GetString("SPAgentConfigurationFormSpecifyUserTooltip", resourceCulture);
            }
        }
        
        public static string UninstallConfirmationMessage {
            get {
                return ResourceManager.GetString("UninstallConfirmationMessage", resourceCulture);
            }
        }
        
        public static string UserNameRequiredMessage {
            get {
                return ResourceManager.GetString("UserNameRequiredMessage", resourceCulture);
            }
        }

        public static string UserNameWrongFormat {
            get {
                return ResourceManager.GetString("UserNameWrongFormat", resourceCulture);
            }
        }

    }
}
