using DalroFen.Utils.Resouces;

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
