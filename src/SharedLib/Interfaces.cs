/*
 * Shared value types for the library: the AuthenticationDetails result filled by
 * AuthenticationHelper, a few string constants, and enums for diff tool, file view and sorting,
 * pull, parent, proxy, repository view and SSH client choices.
 */
using System;
using System.Security;

namespace SourceTreeShared
{
    /// <summary>
    /// The default value has Success false and a null User and Password;
    /// GetAuthenticationDetailsForUri sets Success only when a user and a non-null password were
    /// both found.
    /// </summary>
    public struct AuthenticationDetails
    {
        public bool Success;
        public string User;
        public SecureString Password;
    }
    public static class Constants
    {
        public const string SubversionRemoteName = "Subversion";

        public const string UserCancelledPasswordText = "User cancelled password prompt.";
        public const string CommitTextFixedWidthFont = "Consolas";

        public const string DeprecatedSetting = "deprecated";
    }

    /// <summary>
    /// Explicit numbers fix each member's integer value, so reordering members does not change
    /// them; enums without explicit numbers count up from zero in declaration order.
    /// </summary>
    public enum DiffMergeTool
    {
        SystemDefault = -1,
        WinMerge = 0,
        KDiff3 = 1,
        P4Merge = 2,
        AraxisMerge = 3,
        TortoiseMerge = 4,
        DiffMerge = 5,
        BeyondCompare = 6,
        Custom = 999,
    }

    public enum FileDoubleClickBehaviour
    {
        Open = 0,
        Stage = 1,
    }

    public enum FileStatusSorting
    {
        PathAlphabetically,
        PathAlphabeticallyReversed,
        FileNameAlphabetically,
        FileNameAlphabeticallyReversed,
        FileStatus,
        CheckedUnchecked,
    }

    public enum FileStatusStagingViewMode
    {
        Fluid,
        Split,
        None,
    }

    public enum FileStatusViewMode
    {
        FlatSingle,
        FlatMultiple,
        Tree,
    }

    public enum HgPostPullMode
    {
        DoNothing,
        Update,
        Rebase,
        FetchExtension,
    }

    public enum ParentMode
    {
        WorkingCopyParent,
        SpecificCommit,
    }

    public enum ProxyMode
    {
        OperatingSystem = 0,
        Custom = 1,
    }

    public enum RepoViewMode
    {
        FileStatus,
        Log,
        Search,
        None,
        Stash,
        Extension,
    }

    public enum SSHClient
    {
        PuTTY = 0,
        OpenSSH = 1,
    }
}
