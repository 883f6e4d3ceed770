/*
 * Status, server version and pipeline mode values for a web application; the status values start
 * at 1, so 0 matches no member.
 */
namespace DalroFen.Utils.CPServer
{
    public enum WebApplicationStatus
    {
        Starting = 1,
        Started = 2,
        Stopping = 3,
        Stopped = 4,
        Pausing = 5,
        Paused = 6,
        Continuing = 7
    }

    public enum IISVersion
    {
        IIS6 = 0,
        IIS7 = 1,
        IIS75 = 2
    }

    public enum PipelineMode
    {
        Integrated = 0,
        Classic = 1
    }
}
