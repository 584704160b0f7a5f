/*
 * Stores files, folders and key/value entries as objects in one S3 bucket, all under a fixed key
 * prefix. Keys are written as prefix/key for direct S3 calls and as prefix\key for the
 * Amazon.S3.IO file and directory helpers, which take backslash paths; both forms name the same
 * object. Listing, the folder tree, key enumeration and expiry purges all go through one paged
 * listing that strips the prefix but keeps the leading slash. Cleanup uses the write time of an
 * internal marker object to limit how often old objects are purged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    public class S3StorageObject : CloudStorageObject
    {
        protected IAmazonS3 client;
        protected string bucketName;
        /// <summary>
        /// Key prefix without a trailing slash; every key this class touches lives under the prefix
        /// followed by a slash.
        /// </summary>
        protected string prefix;

        public S3StorageObject(PageInfo pageInfo, string region, string bucketName, string prefix, string accessKey, string secretKey, string serviceUrl = null) : base(pageInfo)
        {
            RegionEndpoint rEndpoint = RegionEndpoint.GetBySystemName(region);
            // An "endpoint" setting points the client at another S3 endpoint (e.g. an emulator),
            // with path-style bucket addresses; the region still signs the requests. The literal
            // "ec2" (in any case) selects the SDK's default credential chain instead of explicit keys.
            if (!string.IsNullOrEmpty(serviceUrl)) {
                client = new AmazonS3Client(accessKey, secretKey, new AmazonS3Config { ServiceURL = serviceUrl, ForcePathStyle = true, AuthenticationRegion = region });
            } else if (accessKey.ToLower() == "ec2") {
                client = new AmazonS3Client(rEndpoint);
            } else {
                client = new AmazonS3Client(accessKey, secretKey, rEndpoint);
            }
            this.bucketName = bucketName;
            this.prefix = prefix;

            // The bucket is created here on first use, so later calls can assume it exists; this
            // check costs one request on every construction.
            if (!client.DoesS3BucketExist(bucketName)) {
                client.PutBucket(bucketName);
            }
        }

        /// <summary>
        /// One listed object: Key is relative to the prefix and still starts with a slash, e.g.
        /// /docs/a.txt, and LastModified is the S3 timestamp that expiry compares against.
        /// </summary>
        public class ObjectData
        {
            public string Key { get; set; }
            public DateTime LastModified { get; set; }
            public ObjectData(string key, DateTime lastModified)
            {
                this.Key = key;
                this.LastModified = lastModified;
            }
        }

        #region New Storage

        /// <summary>
        /// Builds a folder tree from the flat listing. folderMap is keyed by the full path, so
        /// folders with the same name under different parents stay separate, and each new node is
        /// attached to the children list of the level above.
        /// </summary>
        public override List<CloudFolder> GetFolderList()
        {
            var folderMap = new Dictionary<string, CloudFolder>();
            var roots = new List<CloudFolder>();
            
            foreach (var sourceFile in GetObjectsList()) {
                var parts = new List<string>();
                var keyParts = sourceFile.Key.Split(new [] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var keyIsFolder = sourceFile.Key.EndsWith("/");
                // Folder keys end in a slash and all their segments are folders; file keys drop
                // their last segment. For /docs/img/a.png, keyParts is docs, img, a.png and
                // lastPart is 1, giving paths docs and docs/img; a root file like /a.png gives
                // lastPart -1 and no folders.
                var lastPart = keyIsFolder ? keyParts.Length - 1 : keyParts.Length - 2;
                var key = "";
                for (var i = 0; i <= lastPart; i++) {
                    if (key != "") {
                        key = key + "/";
                    }
                    key = key + keyParts[i];
                    parts.Add(key);
                }

                var children = roots;
                foreach (var currentPath in parts) {
                    CloudFolder currentFolder;
                    if (folderMap.ContainsKey(currentPath)) {
                        currentFolder = folderMap[currentPath];
                    } else {
                        currentFolder = new CloudFolder();
                        currentFolder.Name = GetFolderName(currentPath);
                        currentFolder.Children = new List<CloudFolder>();
                        folderMap.Add(currentPath, currentFolder);
                        children.Add(currentFolder);
                    }
                    children = currentFolder.Children;
                }

                // Files are CloudFolder nodes with no Children list, added to the deepest folder
                // reached, or to roots when the key had no folder part.
                if (!keyIsFolder) {
                    // Add the file
                    var cloudFile = new CloudFolder();
                    cloudFile.Name = GetFileName(sourceFile.Key);
                    children.Add(cloudFile);
                }
            }

            SortFolder(roots);
            return roots;
        }

        /// <summary>
        /// Returns false rather than touching a folder that already exists.
        /// </summary>
        public override bool CreateFolder(string parentName, string name)
        {
            var directoryInfo = GetDirectoryInfo(parentName, name);
            if (directoryInfo.Exists) {
                return false;
            }
            directoryInfo.Create();
            return true;
        }

        public override bool ExistFolder(string name)
        {
            var directoryInfo = GetDirectoryInfo(name);
            return directoryInfo.Exists;
        }

        /// <summary>
        /// Renames by creating the target, copying the contents and deleting the source
        /// recursively; refuses when the source is missing or the target already exists, so nothing
        /// is merged.
        /// </summary>
        public override bool RenameFolder(string name, string newName)
        {
            var folderFrom = GetDirectoryInfo(name);
            if (!folderFrom.Exists) {
                return false;
            }
            var folderTo = GetDirectoryInfo(newName);
            if (folderTo.Exists) {
                return false;
            }
            folderTo.Create();
            folderFrom.CopyTo(folderTo);
            folderFrom.Delete(true);
            return true;
        }

        public override bool MoveFolder(string name, string newName)
        {
            var folderFrom = GetDirectoryInfo(name);
            if (!folderFrom.Exists) {
                return false;
            }
            var folderTo = GetDirectoryInfo(newName);
            if (folderTo.Exists) {
                return false;
            }
            // Unlike RenameFolder, the target is not created first; MoveTo receives the parent of
            // the target path, not the target itself.
            folderFrom.MoveTo(folderTo.Parent);
            return true;
        }

        public override bool DeleteFolder(string name)
        {
            var folder = GetDirectoryInfo(name);
            if (!folder.Exists) {
                return false;
            }
            // Only empty folders are deleted; any file or subfolder makes this return false.
            if (folder.GetFiles().Length > 0 || folder.GetDirectories().Length > 0) {
                return false;
            }
            folder.Delete();
            return true;
        }

        /// <summary>
        /// Internal object whose write time records the last cleanup run; GetObjectsList hides it
        /// from listings.
        /// </summary>
        private static string BucketMetadataKey = "bucket.meta";

        public DateTime? FileWriteTime(string path)
        {
            var fileInfo = GetFileInfo(path);
            if (!fileInfo.Exists) {
                return null;
            }
            return fileInfo.LastWriteTime;
        }

        public override bool ExistFile(string path)
        {
            var fileInfo = GetFileInfo(path);
            return fileInfo.Exists;
        }

        /// <summary>
        /// Returns null for a missing key. A castType of string reads the body as text; any other
        /// castType, null included, returns the raw bytes.
        /// </summary>
        public override object GetValue(string key, Type castType = null)
        {
            if (!ExistKey(key)) {
                return null;
            }
            using (var response = client.GetObject(bucketName, GetS3Key(key))) {
                if (response == null) {
                    return null;
                }
                if (castType == typeof(string)) {
                    using (var reader = new StreamReader(response.ResponseStream)) {
                        return reader.ReadToEnd();
                    }
                }
                // Copies the body in 4096-byte chunks until Read returns 0, then returns the
                // collected array.
                var reader2 = new BinaryReader(response.ResponseStream);
                using (var memStream = new MemoryStream()) {
                    var buffer = new byte[4096];
                    var cnt = 0;
                    while ((cnt = reader2.Read(buffer, 0, buffer.Length)) != 0) {
                        memStream.Write(buffer, 0, cnt);
                    }
                    return memStream.ToArray();
                }
            }
        }

        public override void SaveFile(string path, object fileData)
        {
            SetValue(path, fileData);
        }

        public override void DeleteFile(string path)
        {
            var fileInfo = GetFileInfo(path);
            if (fileInfo.Exists) {
                fileInfo.Delete();
            }
        }

        public override bool MoveFile(string path, string newPath)
        {
            var fileInfo = GetFileInfo(path);
            if (!fileInfo.Exists) {
                return false;
            }
            var fileInfo2 = GetFileInfo(newPath);
            if (fileInfo2.Exists) {
                return false;
            }
            fileInfo.MoveTo(fileInfo2);
            return true;
        }

        #endregion

        #region QuaneVo Storage

        public override bool ExistKey(string key)
        {
            return ExistFile(key);
        }

        /// <summary>
        /// Keys are returned without the leading slash, e.g. /docs/a.txt becomes docs/a.txt.
        /// </summary>
        public override List<string> GetAllKeys()
        {
            var res = new List<string>();
            foreach (var obj in GetObjectsList()) {
                res.Add(obj.Key.TrimStart('/'));
            }
            return res;
        }

        /// <summary>
        /// A null value writes an empty object, a string is sent as body text, and any other value
        /// is taken as byte[]; for other types the as-cast yields null and the MemoryStream
        /// constructor throws ArgumentNullException.
        /// </summary>
        public override void SetValue(string key, object value)
        {
            var request = new PutObjectRequest {
                BucketName = bucketName,
                Key = GetS3Key(key),
            };
            if (value == null) {
                client.PutObject(request);
                return;
            }

            if (value.GetType() == typeof(string)) {
                request.ContentBody = value as string;
                client.PutObject(request);
                return;
            }
            using (var memStream = new MemoryStream(value as byte[])) {
                request.InputStream = memStream;
                client.PutObject(request);
            }
        }

        public override void DeleteValue(string key)
        {
            // The existence check makes deleting a missing key a silent no-op.
            if (ExistKey(key)) {
                client.DeleteObject(bucketName, GetS3Key(key));
            }
        }

        #endregion

        /// <summary>
        /// With checkInterval of zero or less, expired objects are purged on every call. Otherwise
        /// the first call only writes the marker, and later calls purge once the marker is older
        /// than checkInterval minutes, then rewrite it to restart the wait; e.g. with 60, a marker
        /// written at 10:00 means a call at 10:30 does nothing and one at 11:05 purges.
        /// </summary>
        public override void Cleanup(int maxFileAge, int checkInterval = 0)
        {
            if (checkInterval <= 0) {
                DeleteExpiredFiles(maxFileAge);
                return;
            }

            var metaFile = GetFileInfo(BucketMetadataKey);
            if (!metaFile.Exists) {
                SetValue(BucketMetadataKey, null);
                return;
            }
            if (metaFile.LastWriteTimeUtc.AddMinutes(checkInterval) < DateTime.UtcNow) {
                DeleteExpiredFiles(maxFileAge);
                SetValue(BucketMetadataKey, null);
            }
        }


        /// <summary>
        /// Pages through every object under prefix/ by passing NextMarker back until the response
        /// is no longer truncated. The prefix's own folder object is skipped, and
        /// Substring(prefix.Length) keeps the slash, so files/docs/a.txt becomes /docs/a.txt.
        /// </summary>
        private List<ObjectData> GetObjectsList()
        {
            var result = new List<ObjectData>();
            var rootName = prefix + "/";
            var skipLength = prefix.Length;
            var request = new ListObjectsRequest {
                BucketName = bucketName,
                Prefix = rootName,
            };
            ListObjectsResponse response;
            do {
                response = client.ListObjects(request);
                foreach (var obj in response.S3Objects) {
                    if (obj.Key == rootName) {
                        continue;
                    }
                    var key = obj.Key.Substring(skipLength);
                    // The cleanup timestamp object is internal and never listed as a user file or
                    // key. The leading slash kept on keys is left out of this check.
                    if (key.TrimStart('/') != BucketMetadataKey) {
                        result.Add(new ObjectData(key, obj.LastModified));
                    }
                }
                request.Marker = response.NextMarker;
            } while (response.IsTruncated);
            return result;
        }

        /// <summary>
        /// Deletes objects last modified more than maxFileAge minutes ago. Prefix plus the
        /// slash-led key rebuilds the full S3 key, and the marker object is never listed, so it is
        /// never purged.
        /// </summary>
        private void DeleteExpiredFiles(int maxFileAge)
        {
            var maxFileTime = DateTime.UtcNow.AddMinutes(maxFileAge * -1);
            foreach (var obj in GetObjectsList()) {
                if (obj.LastModified < maxFileTime) {
                    client.DeleteObject(bucketName, prefix + obj.Key);
                }
            }
        }

        private S3DirectoryInfo GetDirectoryInfo(string parentName, string name = null)
        {
            // Joins with a backslash: a blank parent uses name alone and a null name uses the
            // parent alone, so docs and img become docs\img and then prefix\docs\img.
            var fileName = string.IsNullOrWhiteSpace(parentName) ? name : (name == null ? parentName : string.Format("{0}\\{1}", parentName, name));
            return new S3DirectoryInfo(client, bucketName, GetS3DirectoryName(fileName));
        }

        private S3FileInfo GetFileInfo(string path)
        {
            return new S3FileInfo(client, bucketName, GetS3DirectoryName(path));
        }

        /// <summary>
        /// Returns the last segment split on either separator, so a/b/ gives b; an empty or
        /// separator-only path leaves no segments and the index throws.
        /// </summary>
        private string GetFileName(string path)
        {
            var parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return parts[parts.Length - 1];
        }

        private string GetFolderName(string path)
        {
            var parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return parts[parts.Length - 1];
        }

        /// <summary>
        /// Backslashes become slashes, so docs\a.txt maps to prefix/docs/a.txt.
        /// </summary>
        private string GetS3Key(string key)
        {
            return string.Format("{0}/{1}", prefix, key.Replace('\\', '/'));
        }

        private string GetS3DirectoryName(string key)
        {
            return string.Format("{0}\\{1}", prefix, key.Replace('/', '\\'));
        }

    }
}
