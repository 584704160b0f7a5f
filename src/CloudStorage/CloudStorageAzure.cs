/*
 * Stores temp files in an Azure blob container: the constructor reads the configured temp cloud
 * service string, and every override passes the call to an AzureStorageBlob.
 */
using System;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using log4net;

namespace QuaneVo.Api.CloudStorage
{
	public class CloudStorageAzure : CloudStorageBase
	{
		protected AzureStorageBlob blob;
		protected static int CleanupInterval = 30;

		public CloudStorageAzure(PageInfo pageInfo, string blobContainerName) : base(pageInfo)
		{
			ParameterString cs = new ParameterString(pageInfo.SetupData.General.TempCloudService);
			// A non-empty storagekey parameter in the semicolon-separated setting replaces the
			// container name passed in; otherwise the caller's name is kept, such as wrtemp from
			// GetTempStorageObject.
			if (String.IsNullOrEmpty(cs.GetParam("storagekey", ';')) == false)
				blobContainerName = cs.GetParam("storagekey", ';');
			blob = new AzureStorageBlob(pageInfo, blobContainerName, cs.GetParam("credentials", ';'));
		}

		public override byte[] GetValue(string key)
		{
			return blob.GetValue(key, null) as byte[];
		}

		public override void SetValue(string key, byte[] value)
		{
			blob.SetValue(key, value);
		}

		public override void DeleteValue(string key)
		{
			blob.DeleteValue(key);
		}

		public override void Cleanup()
		{
			blob.Cleanup(pageInfo.SetupData.General.MaxTempFileAge, CleanupInterval);
		}
		
		public override DateTime GetValueWriteTime(string key)
		{
			object fwt = blob.FileWriteTime(key);
			// A missing or non-DateTime write time becomes DateTime.MinValue. When a local file
			// exists, RetrieveTempFile's newer-than check then treats the remote copy as older and
			// skips the download.
			if (fwt == null || !(fwt is DateTime))
				return DateTime.MinValue;
			return (DateTime) fwt;
		}
	}
}
