/*
 * Tags which component a debug log entry comes from.
 */
namespace DalroFen.Utils.Log
{
    public enum DebugLocation
    {
        CommonLibraries = 0,
        Lens = 1,
        SPService = 2,
        KMService = 3,
        KMConsole = 4
    }
}
