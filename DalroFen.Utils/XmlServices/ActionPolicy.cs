/*
 * Choice between adding and removing; Add is 0, Remove is 1.
 */
namespace DalroFen.Utils.XmlServices
{
    public enum ActionPolicy
    {
        Add,
        Remove
    }
}
