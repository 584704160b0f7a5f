/*
 * Adapts the temporary-storage base class to an S3-style object store. The constructor reads
 * region, bucket name, access key, secret key and endpoint from the configured temp cloud service
 * parameter string and builds one s3Object under the given prefix. Every override forwards to that
 * s3Object.
 */
using System;
using QuaneVo.Api.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.CloudStorage
{
    public class CloudStorageS3 : CloudStorageBase
    {
        protected S3StorageObject s3Object;
        /// <summary>
        /// Static, so one value is shared by all instances; Cleanup passes it alongside the
        /// configured maximum temp file age.
        /// </summary>
        protected static int CleanupInterval = 30;

        public CloudStorageS3(PageInfo pageInfo, string prefix) : base(pageInfo)
        {
            var paramStr = new ParameterString(pageInfo.SetupData.General.TempCloudService);
            s3Object = new S3StorageObject(pageInfo, paramStr.GetParam("region"), paramStr.GetParam("bucketname"), prefix, paramStr.GetParam("accesskey"), paramStr.GetParam("secretkey"), paramStr.GetParam("endpoint"));
        }

        public override byte[] GetValue(string key)
        {
            // The 'as' cast returns null when the stored value is not a byte array.
            return s3Object.GetValue(key) as byte[];
        }

        public override void SetValue(string key, byte[] value)
        {
            s3Object.SetValue(key, value);
        }

        public override void DeleteValue(string key)
        {
            s3Object.DeleteValue(key);
        }

        public override void Cleanup()
        {
            s3Object.Cleanup(pageInfo.SetupData.General.MaxTempFileAge, CleanupInterval);
        }

        public override DateTime GetValueWriteTime(string key)
        {
            var lastMod = s3Object.FileWriteTime(key);
            // When the store reports no write time, DateTime.MinValue is returned instead.
            if (lastMod != null) return (DateTime)lastMod;
            return DateTime.MinValue;
        }
    }
}
