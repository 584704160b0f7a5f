using System;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// A data source of the configuration: a database type and its connection string. For
    /// assemblies, web services and files the connection string holds key=value entries
    /// (assembly, class; url, servicetype, authentication, userid, password; file, type) read
    /// through GetParam.
    /// </summary>
    public class DataSource : ConfigObj
    {
        private int id = -1;

        /// <summary>Creates an empty data source.</summary>
        public DataSource()
        {
        }

        /// <summary>Creates a data source of the given database type and connection string.</summary>
        public DataSource(string dbType, string connStr)
        {
            this.DbType = dbType;
            this.DataConnStr = connStr;
        }

        /// <summary>Copies another data source; the copy is not static.</summary>
        public DataSource(DataSource other)
            : base(other)
        {
            this.id = other.id;
            this.Name = other.Name;
            this.DbType = other.DbType;
            this.DataConnStr = other.DataConnStr;
            this.Schema = other.Schema;
            this.OdbcDelim = other.OdbcDelim;
        }

        /// <summary>The id is the identity in the collection.</summary>
        public override string ObjectIdentity
        {
            get { return id.ToString(); }
        }

        /// <summary>Id of the data source, referred to by entities (datasource_id).</summary>
        public int Id
        {
            get { return id; }
            set
            {
                if (id != value)
                {
                    string oldId = ObjectIdentity;
                    id = value;
                    IdentityChangeDelegate?.Invoke(this, oldId);
                }
            }
        }

        /// <summary>Display name.</summary>
        public string Name { get; set; } = "";

        /// <summary>Database type, e.g. mssql, mysql, postgres, oracle, odbc, file, assembly, webservice.</summary>
        public string DbType { get; set; } = "";

        /// <summary>Connection string.</summary>
        public string DataConnStr { get; set; } = "";

        /// <summary>Default schema of the data source's objects.</summary>
        public string Schema { get; set; } = "";

        /// <summary>Name delimiters used with ODBC, e.g. "[]" or "\"\"".</summary>
        public string OdbcDelim { get; set; } = "";

        /// <summary>Returns an entry of the connection string ("" when absent).</summary>
        public string GetParam(string paramName)
        {
            return new ParameterString(DataConnStr).GetParam(paramName);
        }

        /// <summary>Assembly file of an assembly data source.</summary>
        public string Assembly => GetParam("assembly");

        /// <summary>Class of an assembly data source.</summary>
        public string Class => GetParam("class");

        /// <summary>Url of a web service data source.</summary>
        public string Url => GetParam("url");

        /// <summary>Web service type ("" or "asmx" for ASMX services).</summary>
        public string ServiceType => GetParam("servicetype").ToLower();

        /// <summary>Authentication of a web service or assembly ("windows", "parameter", "soapheader" or "").</summary>
        public string Authentication => GetParam("authentication").ToLower();

        /// <summary>User id of the connection string.</summary>
        public string UserId => GetParam("userid");

        /// <summary>Password of the connection string.</summary>
        public string Password => GetParam("password");

        /// <summary>User id encrypted with the program's data encoding, as passed to methods.</summary>
        public string UserIdEncrypted => SymmetricCryptography.EncryptData(UserId);

        /// <summary>Password encrypted with the program's data encoding, as passed to methods.</summary>
        public string PasswordEncrypted => SymmetricCryptography.EncryptData(Password);

        /// <summary>File of a file data source.</summary>
        public string FileName => GetParam("file");

        /// <summary>File type of a file data source (xml, excelxml, excel).</summary>
        public string FileType => GetParam("type");

        /// <summary>Loads the data source from a "datasource" row.</summary>
        public void LoadData(DataRow dr)
        {
            id = Convert.ToInt32(dr["id"]);
            Name = Value(dr, "name");
            DbType = Value(dr, "db_type");
            DataConnStr = Value(dr, "conn_str");
            Schema = Value(dr, "schema");
            OdbcDelim = Value(dr, "odbc_delim");
            string affinity = Value(dr, "affinity");
            if (affinity != "")
            {
                Affinity = (ObjectAffinity)Enum.Parse(typeof(ObjectAffinity), affinity);
            }
        }

        /// <summary>Adds a "datasource" row to the data set.</summary>
        public void SaveData(DataSet ds)
        {
            DataTable dt = ds.Tables["datasource"];
            DataRow dr = dt.NewRow();
            dr["id"] = Id;
            dr["name"] = Name;
            dr["db_type"] = DbType;
            dr["conn_str"] = DataConnStr;
            dr["schema"] = Schema;
            dr["odbc_delim"] = OdbcDelim;
            dr["affinity"] = Affinity.ToString();
            dt.Rows.Add(dr);
        }

        private static string Value(DataRow dr, string column)
        {
            return dr.Table.Columns.Contains(column) ? dr[column].ToString() : "";
        }

        public override string ToString()
        {
            return "DataSource " + Id + " " + Name;
        }
    }
}
