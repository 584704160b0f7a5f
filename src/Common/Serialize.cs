using System;
using System.IO;
using System.Data;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Serialize and deserialize a DataSet to and from Memory and Disk
    /// Optionally compress the resulting serialized string
    /// </summary>
    public class Serialize
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        private PageInfo pageInfo;

        /// <summary>
        /// Instantiate the serialization object
        /// </summary>
        /// <param name="pageInfo"></param>
        public Serialize(PageInfo pageInfo = null)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Serialze a dataset
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="encrypt">True to encrypt the generated string using SymmetricCryptography</param>
        /// <param name="compress">True to compress the output using gzip</param>
        /// <returns></returns>
        public string ToMemory(DataSet ds, bool encrypt = false, bool compress = false)
        {
            // GetXml writes data only, with no schema, so the reader infers column types and
            // non-string columns come back as strings.
            string serializedDataset = ds.GetXml();

            // Encryption happens before compression, and FromMemory undoes them in the reverse
            // order; both sides must keep this ordering.
            if (encrypt)
                serializedDataset = SymmetricCryptography.EncryptData(serializedDataset);

            if (compress)
                serializedDataset = CompressString.Compress(serializedDataset);

            return serializedDataset;
        }

        /// <summary>
        /// Serialze a datatable
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="encrypt">True to encrypt the generated string using SymmetricCryptography</param>
        /// <param name="compress">True to compress the output using gzip</param>
        /// <returns></returns>
        public string ToMemory(DataTable dt, bool encrypt = false, bool compress = false)
        {
            // A copy is added because a DataTable can belong to only one DataSet; adding the
            // caller's table directly would throw if it already has one. A null table yields an
            // empty DataSet.
            DataSet ds = new DataSet();

            if (dt != null)
                ds.Tables.Add(dt.Copy());

            return ToMemory(ds, encrypt, compress);
        }

        /// <summary>
        /// Serialize a dataset to disk
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="fn"></param>
        /// <param name="encrypt">True to encrypt the generated string using SymmetricCryptography</param>
        public void ToDisk(DataSet ds, string fn, bool encrypt)
        {
            // The plain path writes the schema too, while the encrypted path goes through GetXml
            // without schema, so the two files round-trip column types differently.
            if (!encrypt)
                ds.WriteXml(fn, XmlWriteMode.WriteSchema);
            else
            {
                // Encrypted disk output is never compressed, which is why FromDisk reads it back
                // with isCompressed false.
                string xml = ToMemory(ds, true);
                File.WriteAllText(fn, xml);
            }
        }

        /// <summary>
        /// Serialize a datable to disk
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="fn"></param>
        /// <param name="encrypt">True to encrypt the generated string using SymmetricCryptography</param>
        public void ToDisk(DataTable dt, string fn, bool encrypt)
        {
            DataSet ds = new DataSet();

            if (dt != null)
                ds.Tables.Add(dt.Copy());

            ToDisk(ds, fn, encrypt);
        }

        /// <summary>
        /// Deserializes a dataset from Memory, in the form of a string
        /// </summary>
        /// <param name="serializedDs">The serialized string</param>
        /// <param name="isEncrypted">TRUE if the string is encrypted</param>
        /// <param name="isCompressed">TRUE if string is compressed. NOTE: Compression has to be explicit</param>
        /// <returns></returns>
        public DataSet FromMemory(string serializedDs, bool isEncrypted = false, bool isCompressed = false)
        {
            return FromMemory(new DataSet(), serializedDs, isEncrypted, isCompressed);
        }

        /// <summary>
        /// Deserializes a dataset from Memory, in the form of a string
        /// </summary>
        /// <param name="sourceDs">The dataset to store the deserialized</param>
        /// <param name="serializedDs">The serialized string</param>
        /// <param name="isEncrypted">TRUE if the string is encrypted</param>
        /// <param name="isCompressed">TRUE if string is compressed. NOTE: Compression has to be explicit</param>
        /// <returns></returns>
        public DataSet FromMemory(DataSet sourceDs, string serializedDs, bool isEncrypted = false, bool isCompressed = false)
        {
            // Decompress first, then decrypt: the reverse of ToMemory's order.
            if (isCompressed)
                serializedDs = CompressString.Decompress(serializedDs);

            if (isEncrypted)
                serializedDs = SymmetricCryptography.DecryptData(serializedDs);

            StringReader xml = new StringReader(serializedDs);
            // ReadXml merges into sourceDs, so passing a DataSet that already holds tables adds to
            // it rather than replacing it.
            sourceDs.ReadXml(xml);

            return sourceDs;
        }

        /// <summary>
        /// Deserializes a dataset from disk, optionally checking whether the data is encrypted
        /// </summary>
        /// <param name="fn"></param>
        /// <param name="isEncrypted">True if the data is encrypted using SymmetricCryptography</param>
        /// <returns></returns>
        public DataSet FromDisk(string fn, bool isEncrypted)
        {
            // A missing file is logged and returns null instead of throwing; callers must check
            // for null.
            if (!File.Exists(fn))
            {
                logger.WarnFormat("FromDisk: file not found: {0}", fn);
                return null;
            }

            try
            {
                DataSet ds = new DataSet();
                if (!isEncrypted)
                    ds.ReadXml(fn);
                else
                {
                    var serialized = File.ReadAllText(fn);
                    ds = FromMemory(serialized, true, false);
                }

                return ds;
            }
            catch(Exception e)
            {
                logger.Error(e);
                return null;
            }
        }

        #region Static Serialization Methods BEGIN

        public static string SerializeDataSet(DataSet ds, bool encrypt = false, bool compress = false)
        {
            return new Serialize().ToMemory(ds, encrypt, compress);
        }

        public static DataSet DeserializeDataSet(string serializedDs, bool isEncrypted = false, bool isCompressed = false)
        {
            return new Serialize().FromMemory(serializedDs, isEncrypted, isCompressed);
        }

        public static string SerializeDataTable(DataTable dt, bool encrypt, bool compress)
        {
            return new Serialize().ToMemory(dt, encrypt, compress);
        }

        public static DataTable DeserializeDataTable(string serializedDs, bool isEncrypted = false, bool isCompressed = false)
        {
            if (serializedDs == null)
                return null;

            // Takes only the first table; an empty serialized DataSet, as produced from a null
            // table, has no tables and this indexer throws.
            return new Serialize().FromMemory(serializedDs, isEncrypted, isCompressed).Tables[0];
        }

        #endregion
    }
}
