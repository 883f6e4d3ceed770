namespace DalroFen.Utils
{
    /// <summary>
    /// Product edition. Values are fixed numbers, so do not renumber them.
    /// </summary>
    public enum CPEdition
    {
        Demo = 0,
        StandAlone = 1,
        Enterprise = 2,
        Eval = 3
    }

    /// <summary>
    /// Ordinals follow declaration order starting at 0. Inserting a member renumbers the ones after
    /// it.
    /// </summary>
    public enum KeyState
    {
        Active, //: The key is allowed for use.
        Expired, //: The key has passed its cryptographic period and can no longer be used for retrieval.
        Deactivated, //: The key cannot be used for retrieval.
        Destroyed //: Key Material may not exist due to badly managed key database.
    }

    /// <summary>
    /// None is 0, the default value of an unset field.
    /// </summary>
    public enum AccessControlListType
    {
        None = default(int),
        BlockAdmins = 1, //	Block Admins - default This will block all operations that have been restricted based on the Policy. Default.
        SpecifyUsers = 2, //	All operations will be restricted for the users specified with the "Specify users" option. (Partners use this)
        BlockUsers = 3, // Block users - the specified users will be blocked from all encryption based on the policy.
    }

    public enum AccessControlPolicyType
    {
        InclusionPolicy = 0,
        ExclusionPolicy = 1
    }

    public enum UserType
    {
        User = 0,
        Group = 1
    }

    public enum DataSourceType
    {
        SharePoint = 1,
        ActiveDirectory = 2,
        LocalMachine = 3
    }

    /// <summary>
    /// None is 0, so an unset field means no file type.
    /// </summary>
    public enum FileType
    {
        None = default(int),
        Infopath = 1,
        Word = 2
    }

    public enum PortalType
    {
        Web = 0, //The web to which acl applied is a regular web.
        Library = 1, // the web is a document library.
        CustomList = 2 // the web is a list/form library.
    }

    public enum SC_ACTION_TYPE
    {
        None = 0,
        RestartService = 1,
        RebootComputer = 2,
        Run_Command = 3
    }

    /// <summary>
    /// Command codes exchanged between components. Both sides must agree on the numbers, so only
    /// append new ones.
    /// </summary>
    public enum CPCommand
    {
        RegisterKM = 0,
        SendAcl = 1,
        RequestTopo = 2,
        RegisterSlaver = 3,
        SendKMIPToSlaver = 4,
        RequestLicense = 5,
        SetAclDirty = 6,
        SendACLToSlaver = 7,
        RequestAcl = 8,
        RequestDEK = 9,
        RequestNewDEK = 10,
        DecryptedComplete = 11,
        EnterLicense = 12,
        EnterLog = 13,
        InvalidLicense = 14,
        SPWasRegistered = 15,
        RequestPartialTopo = 16,
        RequestTopoMiddle = 17,
        RequestTopoUsers = 18
    }
}
