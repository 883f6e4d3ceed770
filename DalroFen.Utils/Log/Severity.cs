/*
 * Log severity levels, from Critical at 0 to Informational at 6.
 */
namespace DalroFen.Utils.Log
{
    public enum Severity
    {
        Critical = 0,
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Five = 5,
        Informational = 6
    }
}
