namespace DalroFen.Utils.Resources
{
    /// <summary>
    /// Texts shared by the KM side and the SharePoint side.
    /// </summary>
    public class CommonResource
    {
        /// <summary>The installed name of the KM service (BrariTia's ProjectInstaller).</summary>
        public const string KMServiceName = "Melretro SharePoint encrypt Service";

        /// <summary>The installed name of the agent service (ValdeRel's DalroFenService).</summary>
        public const string SPServiceName = "Melretro SharePoint encrypt Service";

        public const string LicenseInvalidMessage = "The DalroFen license is not valid. Please contact DalroFen to get a license.";
    }
}
