using System;

namespace CloudStorageService
{
    public enum KnownFolderKey
    {
        None,
        ComputerKey,
        Root,
        AllSubFolders
    }

    [Flags]
    public enum EntryCapability
    {
        None = 0,
        Get = 1,
        Create = 2,
        Delete = 4,
        Rename = 8,
        Copy = 16,
        Move = 32,
        Undelete = 64,
        DisallowList = 128,
        DisallowRead = 256,
        DisallowLoad = 512
    }

    [Flags]
    public enum CloudCapability
    {
        None = 0,
        MultiIdByUserDisplayName = 1,
        TrashFolder = 2,
        RootFolderId = 4
    }

    [Flags]
    public enum SearchCapability
    {
        Except = 0,
        All = 1
    }

    public struct SearchOptions
    {
        /// <summary>
        /// Searches the folders below too, not only the folder's own level.
        /// </summary>
        public bool IsAllSubfolders;
    }

    public class CloudAccountInfo
    {
        public string userName;
        public string email;
        public string countryId;
        public string groupName;
        public string userId;
        public string accountType;
    }

    public class CloudQuota
    {
    }

    /// <summary>
    /// The result type of a completion source whose task carries no value.
    /// </summary>
    public struct VoidTaskResult
    {
    }

    public static class ConstCode
    {
        public const string AmazonS3USStandardRegion = "us-east-1";
    }
}
