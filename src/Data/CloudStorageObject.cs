/*
 * Defines the storage contract shared by the cloud storage backends, a tree node for folder
 * listings, and a factory that picks a backend from a connection string. CloudFolder nodes form a
 * tree in which a non-null Children list marks a folder. GetObject reads "type" and
 * backend-specific values from a ';'-separated parameter string and returns an AzureStorageFile,
 * AzureStorageBlob or S3StorageObject.
 */
using System;
using System.Collections.Generic;

using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    public class CloudFolder
    {
        // Blob item has either Blob or FolderName
        public string Name;
        public List<CloudFolder> Children;

        // When true, it means this folder contains Children
        public bool IsFolder { get { return Children != null; } }
    }


    public abstract class CloudStorageObject
    {
        /// <summary>
        /// Fetched from PageInfoCache on every access.
        /// </summary>
        protected PageInfo pageInfo { get { return PageInfoCache.GetPageInfo(true); } }

        public CloudStorageObject(PageInfo pageInfo)
        {
        }

        public abstract List<CloudFolder> GetFolderList();
        public abstract bool CreateFolder(string parentName, string name);
        public abstract bool ExistFolder(string name);
        public abstract bool RenameFolder(string name, string newName);
        public abstract bool MoveFolder(string name, string newName);
        public abstract bool DeleteFolder(string name);
        public abstract bool ExistFile(string path);
        public abstract object GetValue(string key, Type castType = null);
        public abstract void SaveFile(string path, object fileData);
        public abstract void DeleteFile(string path);
        public abstract bool MoveFile(string path, string newPath);
        public abstract bool ExistKey(string key);
        public abstract List<string> GetAllKeys();
        public abstract void SetValue(string key, object value);
        public abstract void DeleteValue(string key);
        public abstract void Cleanup(int maxFileAge, int checkInterval = 0);

        /// <summary>
        /// Sorts recursively: at each level items without children come first, then folders, with
        /// ties ordered by Name. Example: folder "a" and items "c", "b" give "b", "c", "a", and
        /// "a"'s children are sorted the same way.
        /// </summary>
        protected void SortFolder(List<CloudFolder> folder)
        {
            folder.Sort(delegate (CloudFolder a, CloudFolder b)
            {
                if (a.IsFolder && !b.IsFolder) return 1;        // Blobs first
                if (!a.IsFolder && b.IsFolder) return -1;       // Folders second
                return a.Name.CompareTo(b.Name);                // Alphabetical
            });

            // Sort any children
            foreach (CloudFolder item in folder)
            {
                if (item.IsFolder) SortFolder(item.Children);
            }
        }

        /// <summary>
        /// The type is lowercased, so "Azure" and "azure" match. A file share is used only when the
        /// caller allows it and usefilestorage is "true" in any case; otherwise the Azure blob
        /// store is used. Prefix is passed only to S3, and an unknown type throws with its name in
        /// the message.
        /// </summary>
        public static CloudStorageObject GetObject(PageInfo pageInfo, string connStr, string prefix, bool okToUseFileStorage = false)
        {
            ParameterString ps = new ParameterString(connStr);
            string type = ps.GetParam("type", ';').ToLower();

            switch (type)
            {
                case "azure":
                    if (okToUseFileStorage && (ps.GetParam("usefilestorage", ';').ToLower() == "true"))
                    {
                        return new AzureStorageFile(pageInfo, ps.GetParam("storagekey", ';'), ps.GetParam("credentials", ';'));
                    }
                    else
                    {
                        // Note that OKToUseFileStorage defaults to false, mostly for legacy files for D7 SSO where legacy data files still have the settings for the credentials
                        // This is also the main reason why I didnt call AzureStorageBlob Azure_Files or have it handle both file types
                        return new AzureStorageBlob(pageInfo, ps.GetParam("storagekey", ';'), ps.GetParam("credentials", ';')); 
                    }
                case "s3":
                    return new S3StorageObject(pageInfo, ps.GetParam("region", ';'), ps.GetParam("bucketname", ';'), prefix, ps.GetParam("accesskey", ';'), ps.GetParam("secretkey", ';'), ps.GetParam("endpoint", ';'));
                default:
                    throw new Exception(string.Format("Cloud Service type not supported: {0}", type));
            }
        }
    }
}
