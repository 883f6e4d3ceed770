using DalroFen.Utils.Resources;

namespace ValdeRel
{
    /// <summary>
    /// The name the agent service is installed and controlled under.
    /// </summary>
    public static class ConstServiceName
    {
        public const string DefaultService = CommonResource.SPServiceName;
    }
}
