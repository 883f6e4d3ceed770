/*
 * Names the modes a form can be in: none, new, select or edit.
 */
namespace VelsaLin
{
    public enum FormMode
    {
        None,
        New,
        Select,
        Edit        
    }
}
