// Stand-in for SharePoint's SPSecurity: this stand-in keeps no per-user rights, so code run
// "with elevated privileges" is simply run.
namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
