/*
 * Stores and retrieves files and folders on an Azure file share through the storage client
 * library, as one implementation of the cloud storage object. The constructor parses the
 * credentials and opens the named share, creating the share and its root directory when missing,
 * so every later call can start from the root. Methods that take a path split it into folder and
 * file name, then resolve the folder one segment at a time through GetDirectory. Moves and renames
 * copy files through memory and then delete the source, recursing for folders. The key-value
 * members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;

using QuaneVo.Api.Common;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.File;

namespace QuaneVo.Api.Data
{
    public class AzureStorageFile : CloudStorageObject
    {
        /// <summary>
        /// Both separators are accepted, so "a/b" and "a\b" resolve to the same nested directory;
        /// folder names returned by Path.GetDirectoryName may use either.
        /// </summary>
        protected static char[] FileDelimiters = new char[] { '/', '\\' };
        
        /// <summary>
        /// Share handle set once by the constructor and used as the starting point for every
        /// directory lookup.
        /// </summary>
        protected CloudFileShare fileShare;

        public AzureStorageFile(PageInfo pageInfo, string fileShareName, string credentials) : base(pageInfo)
        {
            // Open the CloudStorageAccount for its file client
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(credentials);
            CloudFileClient client = storageAccount.CreateCloudFileClient();

            // Open the CloudFileShare and ensure the file share root is available
            fileShare = client.GetShareReference(fileShareName.ToLower());
            fileShare.CreateIfNotExists();
            fileShare.GetRootDirectoryReference().CreateIfNotExists();
        }

        //
        // Implementation
        //
        public override List<CloudFolder> GetFolderList()
        {
            // Filled in place by the recursive helper, which also sorts each level.
            List<CloudFolder> folder = new List<CloudFolder>();
            GetFolderListRecursive(folder, fileShare.GetRootDirectoryReference());
            return folder;
        }

        public override bool CreateFolder(string parentName, string name)
        {
            // A null or blank parentName resolves to the share root. An existing directory yields
            // false instead of being reused.
            CloudFileDirectory directory = GetDirectory(parentName).GetDirectoryReference(name);
            if (directory.Exists()) return false;
            
            directory.CreateIfNotExists();
            return true;
        }

        public override bool ExistFolder(string name)
        {
            // GetDirectory only builds a reference; existence is checked against the service here.
            return GetDirectory(name).Exists();
        }

        public override bool RenameFolder(string name, string newName)
        {
            // Both operations take full paths from the root, so a rename is a move to a new path.
            return MoveFolder(name, newName);
        }

        /// <summary>
        /// Returns false when the source is missing or the target already exists, so folders are
        /// never merged. The target is created first, the contents are moved into it, and the
        /// source is deleted last, once it is empty. Example: moving "a/b" to "c" creates "c",
        /// moves "a/b/x.txt" to "c/x.txt", then deletes "a/b".
        /// </summary>
        public override bool MoveFolder(string name, string newName)
        {
            CloudFileDirectory directory = GetDirectory(name);
            if (!directory.Exists()) return false;
            CloudFileDirectory newDirectory = GetDirectory(newName);
            if (newDirectory.Exists()) return false;
     
            newDirectory.CreateIfNotExists();
            RenameFolderRecursive(directory, newDirectory);
            directory.Delete();

            return true;
        }

        public override bool DeleteFolder(string name)
        {
            CloudFileDirectory directory = GetDirectory(name);
            // A missing folder yields false; otherwise the delete call is made on the directory
            // reference.
            if (!directory.Exists()) return false;
            directory.Delete();
            return true;
        }
        
        public override bool ExistFile(string path)
        {
            // Example: "docs/q/x.txt" gives folder "docs/q" and file "x.txt"; a bare "x.txt" gives
            // an empty folder, which GetDirectory treats as the root.
            string folderName = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);
            
            CloudFileDirectory directory = GetDirectory(folderName);
            // The directory is checked first; a missing directory or a missing file both give
            // false.
            if (!directory.Exists()) return false;
            CloudFile file = directory.GetFileReference(fileName);
            return file.Exists();
        }

        public override object GetValue(string path, Type castType = null)
        {
            string folderName = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);

            CloudFileDirectory directory = GetDirectory(folderName);
            CloudFile file = directory.GetFileReference(fileName);
            // Only an explicit string type returns text; null or any other type returns the raw
            // bytes.
            if (castType == typeof(string))
            {
                return file.DownloadText();
            }
            else
            {
                // FetchAttributes loads the file length so the buffer can be sized exactly before
                // the download fills it.
                file.FetchAttributes();
                byte[] fileData = new byte[file.Properties.Length];
                file.DownloadToByteArray(fileData, 0);
                return fileData;
            }
        }

        public override void SaveFile(string path, object fileData)
        {
            string folderName = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);

            CloudFileDirectory directory = GetDirectory(folderName);
            CloudFile file = directory.GetFileReference(fileName);
            // A byte array is uploaded whole; every other value is passed on as text.
            if (fileData.GetType() == typeof(byte[]))
            {
                file.UploadFromByteArray(fileData as byte[], 0, ((byte[])fileData).Length);
            }
            else
            {
                file.UploadText(fileData as string);
            }
        }

        public override void DeleteFile(string path)
        {
            string folderName = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);

            CloudFileDirectory directory = GetDirectory(folderName);
            CloudFile file = directory.GetFileReference(fileName);
            // DeleteIfExists makes a missing file a no-op, and nothing is returned either way.
            file.DeleteIfExists();
        }

        public override bool MoveFile(string path, string newPath)
        {
            string folderName = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);
            CloudFileDirectory directory = GetDirectory(folderName);
            CloudFile file = directory.GetFileReference(fileName);
            // Returns false when the source is missing or the target name is already taken. The
            // target folder is only referenced here, not created.
            if (!file.Exists()) return false;

            string newFolderName = Path.GetDirectoryName(newPath);
            string newFileName = Path.GetFileName(newPath);
            CloudFileDirectory newDirectory = GetDirectory(newFolderName);
            CloudFile newFile = newDirectory.GetFileReference(newFileName);
            if (newFile.Exists()) return false;

            // Move the file
            MoveFileProcess(file, newFile);

            return true;
        }

        //
        // Key interface implementation, legacy not supported
        //
        public override bool ExistKey(string key)
        {
            // Key-based access is not offered on a file share; every key member and Cleanup throw
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public override List<string> GetAllKeys()
        {
            throw new NotSupportedException();
        }

        public override void SetValue(string key, object value)
        {
            throw new NotSupportedException();
        }
        
        public override void DeleteValue(string key)
        {
            throw new NotSupportedException();
        }
        
        public override void Cleanup(int maxFileAge, int checkInterval = 0)
        {
            throw new NotSupportedException();
        }

        //
        // Implementation helpers
        //
        private void GetFolderListRecursive(List<CloudFolder> list, CloudFileDirectory directory)
        {
            // Get the object directory
            foreach (IListFileItem item in directory.ListFilesAndDirectories())
            {
                // Files keep Children null, so IsFolder stays false. Directories get a list that
                // the recursive call fills, so even an empty directory counts as a folder.
                CloudFolder folder = new CloudFolder();
                if (item.GetType() == typeof(CloudFile))
                {
                    CloudFile file = item as CloudFile;
                    folder.Name = file.Name;
                }
                else
                {
                    CloudFileDirectory subDirectory = item as CloudFileDirectory;
                    folder.Name = subDirectory.Name;
                    folder.Children = new List<CloudFolder>();
                    GetFolderListRecursive(folder.Children, subDirectory);
                }
                list.Add(folder);
            }

            // Each level is sorted after its items are added: files before folders, then by Name
            // using string.CompareTo. Example: "b.txt", directory "a", "c.txt" become "b.txt",
            // "c.txt", "a".
            list.Sort(delegate (CloudFolder a, CloudFolder b)
            {
                if (a.IsFolder && !b.IsFolder) return 1;        // Files first
                if (!a.IsFolder && b.IsFolder) return -1;       // Folders second
                return a.Name.CompareTo(b.Name);                // Alphabetical
            });
        }

        /// <summary>
        /// Walks the source depth first. Each file moves into the matching target directory. Each
        /// subdirectory is recreated under the target, emptied by the recursive call and then
        /// deleted, so MoveFolder can delete the top source once this returns.
        /// </summary>
        private void RenameFolderRecursive(CloudFileDirectory directory, CloudFileDirectory newDirectory)
        {
            // Get the object directory
            foreach (IListFileItem item in directory.ListFilesAndDirectories())
            {
                if (item.GetType() == typeof(CloudFile))
                {
                    CloudFile file = item as CloudFile;
                    CloudFile newFile = newDirectory.GetFileReference(file.Name);
                    MoveFileProcess(file, newFile);
                }
                else
                {
                    CloudFileDirectory subDirectory = item as CloudFileDirectory;
                    CloudFileDirectory newSubDirectory = newDirectory.GetDirectoryReference(subDirectory.Name);
                    newSubDirectory.CreateIfNotExists();
                    RenameFolderRecursive(subDirectory, newSubDirectory);
                    subDirectory.Delete();
                }
            }
        }

        private void MoveFileProcess(CloudFile fromFile, CloudFile toFile)
        {
            // The whole file is buffered in memory. After the download the stream sits at its end,
            // so it is rewound to position 0 before the upload reads it. The source is deleted
            // only after the upload returns, so an exception leaves the source in place.
            using (MemoryStream stream = new MemoryStream())
            {
                fromFile.DownloadToStream(stream);
                stream.Seek(0, SeekOrigin.Begin);
                toFile.UploadFromStream(stream);
                fromFile.Delete();
            }
        }

        private CloudFileDirectory GetDirectory(string name)
        {
            // Starts at the root and follows each segment in turn; a null, empty or whitespace
            // name gives the root. Example: "a\b/c" gives root/a/b/c. Only references are built
            // and nothing is checked against the service.
            CloudFileDirectory directory = fileShare.GetRootDirectoryReference();
            if (!string.IsNullOrWhiteSpace(name))
            {
                string[] directoryNames = name.Split(FileDelimiters);
                foreach (string directoryName in directoryNames)
                {
                    directory = directory.GetDirectoryReference(directoryName);
                }
            }

            return directory;
        }
    }
}
