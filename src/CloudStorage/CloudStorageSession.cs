using System;
using System.Collections.Generic;
using Amazon.S3.Model;
using log4net;
using QuaneVo.Api.Common;
using System.Web;

namespace QuaneVo.Api.CloudStorage
{
	/*
		notes:
		session: type=Session;
		Just stores item in the user session as the item is base64 encoded
	*/
	class CloudStorageSession : CloudStorageBase
	{
		public CloudStorageSession(PageInfo pageInfo) : base(pageInfo) { }

		public override byte[] GetValue(string key)
		{
			// A missing key makes Session[key] null, and ToString then throws.
			return Common.Base64Encoding.Decode(HttpContext.Current.Session[key].ToString());
		}

		public override void SetValue(string key, byte[] value)
		{
			HttpContext.Current.Session[key] = Common.Base64Encoding.Encode(value);
			// The write time goes under key + "LastWriteTime"; GetValueWriteTime reads that same
			// entry.
			HttpContext.Current.Session[key+ "LastWriteTime"] = DateTime.Now;
		}

		public override void DeleteValue(string key)
		{
			// Only the value is removed; the LastWriteTime entry stays in the session.
			HttpContext.Current.Session.Remove(key);
		}

		public override void Cleanup()
		{
			//nothing to do; it expires when the session is over
		}
		
		public override DateTime GetValueWriteTime(string key)
		{
			object fwt = HttpContext.Current.Session[key + "LastWriteTime"];
			if (fwt == null || !(fwt is DateTime))
				return DateTime.MinValue;
			return (DateTime)fwt;
		}
	}
}
