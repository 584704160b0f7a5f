/*
 * Stores files, folders and key/value entries as block blobs in one Azure container. Files are
 * blobs named by slash-separated paths. A folder exists only as a placeholder blob inside its
 * prefix. Folder trees are rebuilt from a flat listing of blob names. Moving a file downloads it,
 * copies its metadata, uploads it under the new name and deletes the source; folder moves repeat
 * this for every blob below. Writes stamp a LastWriteTime metadata entry, and Cleanup deletes
 * blobs by their service LastModified time, optionally throttled by a timestamp kept in the
 * container's own metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
	public class AzureStorageBlob : CloudStorageObject
	{
		protected CloudBlobContainer blobContainer;

		public AzureStorageBlob(PageInfo pageInfo, string blobContainerName, string credentials)
			: base(pageInfo)
		{
			CloudStorageAccount storageAccount = CloudStorageAccount.Parse(credentials);
			CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();
			// Azure container names must be lowercase; creating the container here lets every
			// later call assume it exists.
			blobContainer = blobClient.GetContainerReference(blobContainerName.ToLower());
			blobContainer.CreateIfNotExists();
		}

		public override List<CloudFolder> GetFolderList()
		{
			// Keyed by full prefix such as "a/b/", so a folder shared by many blobs becomes one
			// node.
			var createdFolders = new Dictionary<string, CloudFolder>();
			var folderList = new List<CloudFolder>();

			foreach (IListBlobItem item in blobContainer.ListBlobs(null, useFlatBlobListing: true))
			{
				var blob = item as CloudBlockBlob;
				var path = new List<string>();

				// Walks parents from innermost outward, inserting at the front, so blob
				// "a/b/c.txt" yields ["a/", "a/b/"] with the outer folder first.
				for (var dir = item.Parent; dir != null; dir = dir.Parent)
				{
					if (!string.IsNullOrEmpty(dir.Prefix))
					{
						path.Insert(0, dir.Prefix);
					}
				}

				// Descends level by level; after the loop, folders is the child list of the blob's
				// innermost folder.
				List<CloudFolder> folders = folderList;
				foreach (string folderPath in path)
				{
					CloudFolder folder;
					if (createdFolders.ContainsKey(folderPath))
					{
						folder = createdFolders[folderPath];
					}
					else
					{
						folder = new CloudFolder();
						// For "a/b/", splitting gives ["a", "b", ""], and GetFolderName returns
						// "b".
						folder.Name = GetFolderName(folderPath);
						folder.Children = new List<CloudFolder>();
						createdFolders.Add(folderPath, folder);
						folders.Add(folder);
					}

					folders = folder.Children;
				}

				var fileName = GetFileName(blob.Name);
				// Placeholder blobs are not listed as files, but their folders were already
				// created above, so empty folders still appear.
				if (fileName != FolderPlaceholderName)
				{
					var file = new CloudFolder();
					file.Name = fileName;
					folders.Add(file);
				}
			}

			SortFolder(folderList);
			return folderList;
		}

		public override bool CreateFolder(string parentName, string name)
		{
			// Targets a key such as "docs/new/placeholder.dir"; the folder counts as existing
			// exactly when this blob does.
			CloudBlockBlob directoryBlob = GetDirectoryBlob(parentName, name);

			if (directoryBlob.Exists())
			{
				return false;
			}

			directoryBlob.UploadText(FolderPlaceholderValue);
			return true;
		}

		public override bool ExistFolder(string name)
		{
			return GetDirectoryBlob(name).Exists();
		}

		public override bool RenameFolder(string name, string newName)
		{
			return MoveFolder(name, newName);
		}

		public override bool MoveFolder(string name, string newName)
		{
			CloudBlockBlob directoryBlob = GetDirectoryBlob(name);
			if (!directoryBlob.Exists())
			{
				return false;
			}

			CloudBlockBlob newDirBlob = GetDirectoryBlob(newName);
			if (newDirBlob.Exists())
			{
				return false;
			}

			// The placeholder's parent is the folder directory itself, so these are the source and
			// target prefixes.
			CloudBlobDirectory directory = directoryBlob.Parent;
			CloudBlobDirectory newDirectory = newDirBlob.Parent;

			RenameFolderRecursive(directory, newDirectory);
			return true;
		}

		public override bool DeleteFolder(string name)
		{
			CloudBlockBlob directoryBlob = GetDirectoryBlob(name);
			if (!directoryBlob.Exists())
			{
				return false;
			}

			var count = 0;
			// Non-recursive listing: the placeholder counts as one item, and any other file or
			// subfolder pushes the count above one.
			foreach (IListBlobItem item in directoryBlob.Parent.ListBlobs(false))
			{
				count++;
			}

			if (count > 1)
			{
				return false;
			}

			// Only the placeholder is removed, because the folder was shown to contain nothing
			// else.
			directoryBlob.Delete();
			return true;
		}

		public override bool ExistFile(string path)
		{
			return GetFileBlob(path).Exists();
		}

		public DateTime? FileWriteTime(string path)
		{
			CloudBlockBlob blob = GetFileBlob(path);
			if (!blob.Exists())
			{
				return (DateTime?)null;
			}

			// Reads the stamp that SaveFile and SetValue write in sortable "s" format, which uses
			// local time.
			return DateTime.Parse(blob.Metadata["LastWriteTime"]);
		}

		public override object GetValue(string key, Type castType = null)
		{
			CloudBlockBlob blob = GetBlob(key);
			return DownloadValue(blob, castType);
		}

		public override void SaveFile(string path, object fileData)
		{
			CloudBlockBlob blob = GetFileBlob(path);

			// Only an exact byte[] is uploaded as binary; every other value goes through "as
			// string" and is uploaded as text.
			if (fileData.GetType() == typeof(byte[]))
			{
				blob.UploadFromByteArray(fileData as byte[], 0, ((byte[])fileData).Length);
			}
			else
			{
				blob.UploadText(fileData as string);
			}

			// Metadata is written after the upload, as a separate call on the now existing blob.
			blob.Metadata["LastWriteTime"] = DateTime.Now.ToString("s");
			blob.SetMetadata();
		}

		public override void DeleteFile(string path)
		{
			GetFileBlob(path).DeleteIfExists();
		}

		public override bool MoveFile(string path, string newPath)
		{
			CloudBlockBlob fromFile = GetFileBlob(path);
			if (!fromFile.Exists())
			{
				return false;
			}

			CloudBlockBlob toFile = GetFileBlob(newPath);
			if (toFile.Exists())
			{
				return false;
			}

			MoveFileProcess(fromFile, toFile);
			return true;
		}

		public override bool ExistKey(string key)
		{
			return blobContainer.GetBlockBlobReference(key).Exists();
		}

		public override List<string> GetAllKeys()
		{
			var keys = new List<string>();

			foreach (IListBlobItem item in blobContainer.ListBlobs(null, true))
			{
				// A flat listing yields only blobs, so each key is a blob's full name, including
				// slashes.
				CloudBlockBlob blob = (CloudBlockBlob)item;
				keys.Add(blob.Name);
			}

			return keys;
		}

		public override void SetValue(string key, object value)
		{
			CloudBlockBlob blob = blobContainer.GetBlockBlobReference(key);

			if (value.GetType() == typeof(string))
			{
				blob.UploadText(value as string);
			}
			else
			{
				blob.UploadFromByteArray(value as byte[], 0, ((byte[])value).Length);
			}

			// Stamped as SaveFile does, so FileWriteTime can read it for a value too.
			blob.Metadata["LastWriteTime"] = DateTime.Now.ToString("s");
			blob.SetMetadata();
		}

		public override void DeleteValue(string key)
		{
			GetBlob(key).DeleteIfExists();
		}

		public override void Cleanup(int maxFileAge, int checkInterval = 0)
		{
			// A non-positive interval means expired blobs are deleted on every call.
			if (checkInterval <= 0)
			{
				DeleteExpiredBlobs(maxFileAge);
				return;
			}

			blobContainer.FetchAttributes();
			// On the first throttled call only the check time is recorded and nothing is deleted;
			// with interval 60, a call 61 minutes after the stored time deletes and resets it,
			// while a call after 30 minutes does nothing.
			if (blobContainer.Metadata.ContainsKey("last_expiration_checked_date")
					&& blobContainer.Metadata["last_expiration_checked_date"] != null)
			{
				if (DateTime.Parse(blobContainer.Metadata["last_expiration_checked_date"]).AddMinutes(checkInterval) < DateTime.UtcNow)
				{
					DeleteExpiredBlobs(maxFileAge);
					blobContainer.Metadata["last_expiration_checked_date"] = DateTime.UtcNow.ToString();
					blobContainer.SetMetadata();
				}
			}
			else
			{
				blobContainer.Metadata["last_expiration_checked_date"] = DateTime.UtcNow.ToString();
				blobContainer.SetMetadata();
			}
		}

		private CloudBlockBlob GetBlob(string key)
		{
			return blobContainer.GetBlockBlobReference(key);
		}

		private object DownloadValue(CloudBlockBlob blob, Type castType)
		{
			// Text is downloaded without an existence check, while the binary path below returns
			// null for a missing blob.
			if (castType == typeof(string))
			{
				return blob.DownloadText();
			}

			if (blob.Exists())
			{
				blob.FetchAttributes();
				// FetchAttributes fills in Properties.Length, which sizes the buffer for the
				// download.
				var data = new byte[blob.Properties.Length];
				blob.DownloadToByteArray(data, 0);
				return data;
			}

			return null;
		}

		private void DeleteExpiredBlobs(int maxFileAge)
		{
			// maxFileAge is in minutes and is compared with the service's LastModified, not the
			// LastWriteTime metadata.
			DateTime expirationDate = DateTime.UtcNow.AddMinutes(maxFileAge * -1);
			foreach (IListBlobItem item in blobContainer.ListBlobs(null, useFlatBlobListing: true))
			{
				var blob = (CloudBlockBlob)item;

				if (blob.Properties.LastModified < expirationDate)
				{
					blob.DeleteIfExists();
				}
			}
		}

		private static string FolderPlaceholderName = "placeholder.dir";
		private static string FolderPlaceholderValue = "0";

		/// <summary>
		/// A non-flat listing returns both blobs and subdirectories, so files are moved one by one
		/// and subdirectories are handled recursively. The source placeholder is moved as well,
		/// which creates the placeholder for the new folder.
		/// </summary>
		private void RenameFolderRecursive(CloudBlobDirectory directory, CloudBlobDirectory newDirectory)
		{
			foreach (IListBlobItem item in directory.ListBlobs())
			{
				if (item.GetType() == typeof(CloudBlockBlob))
				{
					var blob = item as CloudBlockBlob;
					CloudBlockBlob newBlob = newDirectory.GetBlockBlobReference(GetFileName(blob.Name));
					MoveFileProcess(blob, newBlob);
				}
				else
				{
					var dir = item as CloudBlobDirectory;
					CloudBlobDirectory newDir = newDirectory.GetDirectoryReference(GetFolderName(dir.Prefix));
					RenameFolderRecursive(dir, newDir);
				}
			}
		}

		/// <summary>
		/// The metadata is copied before the upload so it is sent with the new blob, and the source
		/// is deleted only after the upload has completed.
		/// </summary>
		private void MoveFileProcess(CloudBlockBlob fromFile, CloudBlockBlob toFile)
		{
			using (var ms = new MemoryStream())
			{
				fromFile.DownloadToStream(ms);
				fromFile.FetchAttributes();
				foreach (KeyValuePair<string, string> entry in fromFile.Metadata)
				{
					toFile.Metadata[entry.Key] = entry.Value;
				}
				ms.Seek(0, SeekOrigin.Begin);
				toFile.UploadFromStream(ms);
				fromFile.Delete();
			}
		}

		private CloudBlockBlob GetDirectoryBlob(string parentName, string name = null)
		{
			parentName = parentName.Replace('\\', '/');
			// Backslashes have been turned into slashes; an empty parent gives name, a null name
			// gives parentName, otherwise "parent/name".
			var prefix = string.IsNullOrWhiteSpace(parentName) ? name : name == null ? parentName : string.Format("{0}/{1}", parentName, name);
			var filename = string.Format("{0}/{1}", prefix, FolderPlaceholderName);
			return blobContainer.GetBlockBlobReference(filename);
		}

		private CloudBlockBlob GetFileBlob(string path)
		{
			path = path.Replace('\\', '/');
			return blobContainer.GetBlockBlobReference(path);
		}

		private string GetFileName(string path)
		{
			var list = path.Split('/');
			return list[list.Length - 1];
		}

		private string GetFolderName(string path)
		{
			var list = path.Split('/');
			// The second-to-last segment, because directory prefixes end with a slash.
			return list[list.Length - 2];
		}
	}
}
