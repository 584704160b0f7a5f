using System;
using System.IO;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using log4net;

namespace QuaneVo.Api.CloudStorage
{
	/// <summary>
	/// Base for the temp stores. Keys are always the file name without its directory, so files with
	/// the same name in different folders share one stored value.
	/// </summary>
	public abstract class CloudStorageBase
	{
		protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		protected PageInfo pageInfo;

		public abstract byte[] GetValue(string key);
		public abstract void SetValue(string key, byte[] value);
		public abstract void DeleteValue(string key);
		public abstract void Cleanup();
		public abstract DateTime GetValueWriteTime(string key);

		public CloudStorageBase(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		/// <summary>
		/// Copy the file to the location indicated by the cloud service associated with the specified page info, if any
		/// </summary>
		/// <param name="fn"></param>
		/// <param name="appendPathType"></param>
		public void StoreTempFile(string fn, CloudStoragePathType appendPathType = CloudStoragePathType.None)
		{
			// Only the local path depends on appendPathType; the stored key is the bare file name
			// in every case.
			string tempFn = GetTempFn(fn, appendPathType);
			string key = Path.GetFileName(fn);
			// A missing local file is skipped without any error, so nothing is written to the
			// store.
			if (DoesFnExist(tempFn))
			{
				log.Info("StoreTempFile " + key);

				SetValue(key, ReadFileData(tempFn));
			}
		}

		/// <summary>
		/// Store a key/value pair in the temp storage; the value is stored as UTF8 bytes
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void StoreTempFile(string key, string value)
		{
			log.Info("StoreTempFile (string)");

			// Strings are saved as UTF8 bytes; a reader has to decode them with UTF8 as well.
			SetValue(key, System.Text.Encoding.UTF8.GetBytes(value));
		}
		
		/// <summary>
		/// Copy the specified file from the cloud service to the local file storage if it doesn't already exist
		/// </summary>
		/// <param name="fn"></param>
		/// <param name="appendPathType"></param>
		/// <param name="checkIfNewer"></param>
		public void RetrieveTempFile(string fn, CloudStoragePathType appendPathType = CloudStoragePathType.None, bool checkIfNewer = false)
		{
			string tempFn = GetTempFn(fn, appendPathType);
			string key = Path.GetFileName(fn);
			bool retrieveItem = true;
			// If there is no local copy the file is always fetched. If there is one, it is fetched
			// again only when checkIfNewer is set and the remote copy is newer.
			if (DoesFnExist(tempFn))
			{
				if (checkIfNewer)
				{
					// Remote and local write times are compared, and only a lead of more than 10
					// ms counts as newer. For example, a remote time of 12:00:00.050 against a
					// local 12:00:00.030 gives 20 ms, so the file is fetched.
					var nsOffset = GetValueWriteTime(key) - LocalFileWriteTime(tempFn);
					retrieveItem = nsOffset.TotalMilliseconds > 10;
					log.Info(String.Format("CheckIfNewer: {0} {1} local:{2} remote:{3}", key, retrieveItem, LocalFileWriteTime(tempFn), this.GetValueWriteTime(key)));
				}
				else
				{
					retrieveItem = false;
				}
			}
			else
			{
				retrieveItem = true;
			}

			if (retrieveItem == true)
			{
				log.Info("RetrieveTempFile " + key);
				// A null value from the store leaves the local file as it was, because
				// WriteFileData ignores null.
				WriteFileData(tempFn, GetValue(key));
			}
		}

		public DateTime LocalFileWriteTime(string fn)
		{
			return File.GetLastWriteTime(fn);
		}

		/// <summary>
		/// Delete the specified file from cloud storage
		/// </summary>
		/// <param name="fn"></param>
		public void DeleteTempFile(string fn)
		{
			string key = Path.GetFileName(fn);

			DeleteValue(key);
		}

		#region Helpers
		protected byte[] ReadFileData(string fn)
		{
			return File.ReadAllBytes(fn);
		}
		protected void WriteFileData(string fn, byte[] data)
		{
			// Null data means the key was not found or the store returned nothing, so no empty
			// file is created.
			if (data != null)
				File.WriteAllBytes(fn, data);
		}
		protected bool DoesFnExist(string fn)
		{
			return File.Exists(fn);
		}

		protected string GetTempFn(string fn, CloudStoragePathType appendPathType)
		{
			switch (appendPathType)
			{
				case CloudStoragePathType.None:
					return fn;
				case CloudStoragePathType.TempPath:
					return Utilities.CombinePath(pageInfo.SetupData.TempPath, fn);
				case CloudStoragePathType.TempUrlPath:
					return Utilities.CombinePath(pageInfo.SetupData.TempUrlPath, fn);
			}
			// Unknown path types fall back to the name as given, the same as None.
			return fn;
		}

		#endregion

		/// <summary>
		/// common parameters used by all CloudStorage methods
		/// </summary>
		/// <param name="additionalParam"></param>
		protected object[] GetParams(object[] additionalParam)
		{
			// Every custom-method call gets CompanyId and UserId as its first two arguments,
			// followed by the caller's own. For example, with two extra arguments the array holds
			// 4 items.
			object[] param = new object[additionalParam.Length + 2];

			param[0] = pageInfo.SetupData.Parameters.CompanyId;
			param[1] = pageInfo.SetupData.Parameters.UserId;
			for (int i = 0; i < additionalParam.Length; i++)
				param[i+2] = additionalParam[i];

			return param;
		}

		public void TestConnection()
		{
			try
			{
				// Generate some random data based on the millisecond
				Random random = new Random(DateTime.Now.Millisecond);

				// This must be > 4k (4096) to write a test case, because the old temp store wouldn't write > 4K
				int testLength = random.Next(1000, 5000);
				byte[] testBytes = new byte[testLength];
				random.NextBytes(testBytes);

				// Write and read back that data to test if the storage object works properly
				SetValue("wrTest", testBytes);
				byte[] receivedRecords = GetValue("wrTest");

				// A null result from GetValue throws here and is turned into a user message by the
				// catch below.
				if (receivedRecords.Length != testBytes.Length)
				{
					string message = String.Format("Bytes returned {0} is not equal to bytes sent {1}", receivedRecords.Length, testBytes.Length);
					throw new Exception(message);
				}
				else
				{
					// Check each byte to verify the read content is correct
					for (int i = 0; i < testLength; i++)
					{
						// If any difference can be found throw an error
						if (receivedRecords[i] != testBytes[i])
						{
							string message = String.Format("test and returned data differ at offset {0}", i);
							throw new Exception(message);
						}
					}
				}

				// Delete the data
				DeleteValue("wrTest");
			}
			catch (Exception ex)
			{
				// Every failure reaches the user as plain text carrying the original message; the
				// inner exception is not kept.
				throw new WrUserMessage(ex.Message, WrUserMessageType.Text);
			}
		}
		#region STATIC convenience methods

		/// <summary>
		/// Copy the file to the location indicated by the cloud service associated with the specified page info, if any
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="fn"></param>
		/// <param name="appendPathType"></param>
		public static void StoreTempFile(PageInfo pageInfo, string fn, CloudStoragePathType appendPathType = CloudStoragePathType.None)
		{
			// With no cloud service configured this call does nothing, and the file stays only on
			// local disk.
			if (pageInfo.SetupData.General.TempCloudServiceType != wrCloudServiceType.None)
				GetTempStorageObject(pageInfo).StoreTempFile(fn, appendPathType);
		}
		
		/// <summary>
		/// Store a key/value pair in the temp storage; this may only be called when a cloud service is configured
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public static void StoreTempFile(PageInfo pageInfo, string key, string value)
		{
			// Unlike the file overload, this one throws when no service is configured, since the
			// value would have nowhere to go.
			if (pageInfo.SetupData.General.TempCloudServiceType == wrCloudServiceType.None)
				throw new Exception("StoreTempFile called with a key/value pair must only be called if TempCloudServiceType is not wrCloudServiceType.None");
			GetTempStorageObject(pageInfo).StoreTempFile(key, value);
		}

		/// <summary>
		/// Copy the specified file from the cloud service to the local file storage if it doesn't already exist
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="fn"></param>
		/// <returns></returns>
		public static bool RetrieveTempFile(PageInfo pageInfo, string fn, CloudStoragePathType appendPathType = CloudStoragePathType.None, bool checkIfNewer = false)
		{
			// All errors are logged and reported as false rather than thrown. With no service
			// configured the method returns true.
			try
			{
				if (pageInfo.SetupData.General.TempCloudServiceType != wrCloudServiceType.None)
					GetTempStorageObject(pageInfo).RetrieveTempFile(fn, appendPathType, checkIfNewer);
				return true;
			}
			catch (Exception ex)
			{
				log.Error("CloudStorageBase.RetrieveTempFile Exception obtaining file from cloud", ex);
				return false;
			}
		}

		/// <summary>
		/// Convenience method to return a byte[] for a key; currently needed for remote transmission
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		public static byte[] RetrieveTempFileBytes(PageInfo pageInfo, string key)
		{
			try
			{
				if (pageInfo.SetupData.General.TempCloudServiceType == wrCloudServiceType.None)
					throw new Exception("RetrieveTempFileBytes must only be called if TempCloudServiceType is not wrCloudServiceType.None");
				return GetTempStorageObject(pageInfo).GetValue(key);
			}
			catch (Exception ex)
			{
				log.Error("CloudStorageBase.RetrieveTempFile Exception obtaining file from cloud", ex);
				// Rethrown after logging, unlike RetrieveTempFile, so callers receive the failure.
				throw;
			}
		}

		/// <summary>
		/// Delete the specified file from cloud storage
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="fn"></param>
		public static void DeleteTempFile(PageInfo pageInfo, string fn)
		{
			log.Info("CloudStorageBase.DeleteTempFile " + fn);
			if (pageInfo.SetupData.General.TempCloudServiceType != wrCloudServiceType.None)
				GetTempStorageObject(pageInfo).DeleteTempFile(fn);
		}

		/// <summary>
		/// Cleanup service that will periodically be run on the application after completing requests to prevent the temporary storage from overfilling
		/// </summary>
		/// <param name="pageInfo"></param>
		public static void CleanupTempFiles(PageInfo pageInfo)
		{
			if (pageInfo.SetupData.General.TempCloudServiceType != wrCloudServiceType.None)
			{
				log.Info(String.Format("CloudStorageBase.CleanupTempFile MaxTempFileAge={0}", pageInfo.SetupData.General.MaxTempFileAge));
				GetTempStorageObject(pageInfo).Cleanup();
			}
		}

		public static void TestTempStorageConnection(PageInfo pageInfo)
		{
			// No check for the None service type here, so GetObject throws for an unconfigured
			// store.
			GetTempStorageObject(pageInfo).TestConnection();
		}


		//get an instance of the configured cloud service obj for temp file store
		public static CloudStorageBase GetTempStorageObject(PageInfo pageInfo)
		{
			// "wrtemp" becomes the Azure container name unless the configuration overrides it, and
			// "Temp" is the S3 prefix; the other stores ignore both.
			return GetObject(pageInfo, "wrtemp", "Temp");
		}

		#endregion

		#region private support methods

		/// <summary>
		/// A new store object is built on every call and nothing is cached. The None type falls to
		/// the default case and throws.
		/// </summary>
		private static CloudStorageBase GetObject(PageInfo pageInfo, string storageKey, string prefix)
		{
			wrCloudServiceType svcType = pageInfo.SetupData.General.TempCloudServiceType;
			switch (svcType)
			{

				// WebService and Assembly both go through the same MethodObject wrapper.
				case wrCloudServiceType.WebService:
				case wrCloudServiceType.Assembly:
					return new CloudStorageMethod(pageInfo);

				case wrCloudServiceType.Azure:
					return new CloudStorageAzure(pageInfo, storageKey);

				case wrCloudServiceType.S3:
					return new CloudStorageS3(pageInfo, prefix);

				case wrCloudServiceType.Session:
					return new CloudStorageSession(pageInfo);

				default:
					throw new Exception(String.Format("TempCloudServiceType is invalid: {0}", pageInfo.SetupData.General.TempCloudServiceType.ToString()));
			}
		}
		
		#endregion

		public static wrCloudServiceType GetCloudServiceType(string connStr)
		{
			// Null, empty or whitespace text means no cloud service.
			if (String.IsNullOrWhiteSpace(connStr))
				return wrCloudServiceType.None;
			ParameterString p = new ParameterString(connStr);
			// The type name is matched without regard to case, and an unknown value becomes None
			// rather than an error. A missing type parameter depends on what GetParam returns,
			// since ToLower would fail on null.
			switch (p.GetParam("type",';').ToLower())
			{
				case "assembly":
					return wrCloudServiceType.Assembly;
				case "webservice":
					return wrCloudServiceType.WebService;
				case "azure":
					return wrCloudServiceType.Azure;
				case "s3":
					return wrCloudServiceType.S3;
				case "session":
					return wrCloudServiceType.Session;
				default:
					return wrCloudServiceType.None;
			}
		}
	}
}
