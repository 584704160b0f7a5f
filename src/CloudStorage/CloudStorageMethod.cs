/*
 * Stores temp files through a configured method object built from the temp cloud service setting.
 * Each override calls a named method on that object, and GetParams puts the company and user ids
 * before the call's own arguments.
 */
using System;
using QuaneVo.Api.Common;
using log4net;

namespace QuaneVo.Api.CloudStorage
{
    public class CloudStorageMethod : CloudStorageBase
    {
        protected Data.MethodObject Method;

		public CloudStorageMethod(PageInfo pageInfo) : base(pageInfo)
        {
            Method = Data.MethodObject.GetMethod(pageInfo, this.pageInfo.SetupData.General.TempCloudService);
        }

		public override byte[] GetValue(string key)
        {
			return (byte[])Invoke("GetValue", new object[] { key });
        }

		public override void SetValue(string key, byte[] value)
        {
			Invoke("SetValue", new object[] { key, value });
        }

		public override void DeleteValue(string key)
        {
			// DeleteValue and Cleanup are optional on the target and are skipped when it lacks
			// them; GetValue, SetValue and GetValueWriteTime are always invoked.
			if (IsMethod("DeleteValue"))
				Invoke("DeleteValue", new object[] { key });
        }

		public override void Cleanup()
        {
			if (IsMethod("Cleanup"))
				Invoke("Cleanup", new object[] { pageInfo.SetupData.General.MaxTempFileAge });
        }
		
		public override DateTime GetValueWriteTime(string key)
		{
			object result = Invoke("GetValueWriteTime", new object[] { key });
			// A null or non-DateTime result becomes DateTime.MinValue, which checkIfNewer in
			// RetrieveTempFile treats as older than any local file.
			if (result == null || !(result is DateTime))
				return DateTime.MinValue;
			return (DateTime)result;
		}

		private bool IsMethod(string methodName)
		{
			return Method.IsMethod(methodName);
		}

		/// <summary>
		/// For example, Invoke("GetValue", new object[] { key }) sends [CompanyId, UserId, key].
		/// </summary>
		private object Invoke(string methodName, params object[] additionalParam)
		{
			object[] param = GetParams(additionalParam);
			return Method.Invoke(methodName, param, true);	//required because client expects an exception if no method exists

		}
	}
}
