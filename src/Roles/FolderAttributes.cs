using System;
using System.Collections.Generic;
using System.Data;

namespace QuaneVo.Api.Roles
{
    /// <summary>
    /// The rights a role has on a report folder.
    /// </summary>
    public class FolderAttributes
    {
        /// <summary>The folder and its reports can be seen.</summary>
        public bool CanView { get; set; }

        /// <summary>Some folder below this one can be seen, so this folder stays reachable.</summary>
        public bool CanViewChild { get; set; }

        /// <summary>Nothing can be saved into the folder.</summary>
        public bool ReadOnly { get; set; }
    }

    /// <summary>
    /// A folder entry of a role: a folder path (sub folders separated by "\") and whether it is
    /// read only. The rights of a folder also apply to the folders below it.
    /// </summary>
    public class RoleFolder
    {
        /// <summary>Folder path, e.g. "Sales\2020"; "" is the root folder.</summary>
        public string Name { get; set; } = "";

        /// <summary>The folder is read only.</summary>
        public bool ReadOnly { get; set; }

        /// <summary>Creates an empty entry.</summary>
        public RoleFolder()
        {
        }

        /// <summary>Copies another entry.</summary>
        public RoleFolder(RoleFolder other)
        {
            Name = other.Name;
            ReadOnly = other.ReadOnly;
        }
    }

    /// <summary>
    /// The folders of a role. With IncludeAll every folder can be seen and the entries only
    /// mark folders read only; otherwise only the listed folders (and the folders below them)
    /// can be seen.
    /// </summary>
    public class RoleFolderCollection : List<RoleFolder>
    {
        /// <summary>Every folder can be seen.</summary>
        public bool IncludeAll { get; set; } = true;

        /// <summary>Creates an empty collection that allows every folder.</summary>
        public RoleFolderCollection()
        {
        }

        /// <summary>Copies another collection.</summary>
        public RoleFolderCollection(RoleFolderCollection other)
        {
            IncludeAll = other.IncludeAll;
            foreach (RoleFolder folder in other)
            {
                Add(new RoleFolder(folder));
            }
        }

        /// <summary>Loads the entries from the "folder" rows of a role row.</summary>
        public void LoadData(DataRow roleDr)
        {
            Clear();
            IncludeAll = roleDr.Table.Columns.Contains("include_all_folders") && roleDr["include_all_folders"] != DBNull.Value
                ? Convert.ToBoolean(roleDr["include_all_folders"]) : true;

            foreach (DataRow dr in roleDr.GetChildRows("role_folder"))
            {
                Add(new RoleFolder()
                {
                    Name = dr["name"].ToString(),
                    ReadOnly = dr.Table.Columns.Contains("read_only") && dr["read_only"] != DBNull.Value && Convert.ToBoolean(dr["read_only"])
                });
            }
        }

        /// <summary>Writes the entries as "folder" rows of a role row.</summary>
        public void SaveData(DataRow roleDr)
        {
            roleDr["include_all_folders"] = IncludeAll;

            DataTable dt = roleDr.Table.DataSet.Tables["folder"];
            foreach (RoleFolder folder in this)
            {
                DataRow dr = dt.NewRow();
                dr["name"] = folder.Name;
                dr["read_only"] = folder.ReadOnly;
                dr.SetParentRow(roleDr);
                dt.Rows.Add(dr);
            }
        }

        /// <summary>
        /// Returns the rights on a folder: an entry for the folder or for a folder above it
        /// gives the view right and its read only flag, an entry below it the view-child right.
        /// </summary>
        public FolderAttributes GetFolderAttributes(string folderPath)
        {
            string path = Normalize(folderPath);
            var attributes = new FolderAttributes() { CanView = IncludeAll, CanViewChild = IncludeAll };

            foreach (RoleFolder folder in this)
            {
                string name = Normalize(folder.Name);
                bool isSelfOrAbove = name.Length == 0 || string.Equals(name, path, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(name + "\\", StringComparison.OrdinalIgnoreCase);

                if (isSelfOrAbove)
                {
                    attributes.CanView = true;
                    attributes.CanViewChild = true;
                    attributes.ReadOnly |= folder.ReadOnly;
                }
                else if (path.Length == 0 || name.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    attributes.CanViewChild = true;
                }
            }

            return attributes;
        }

        private static string Normalize(string path)
        {
            return (path ?? "").Replace('/', '\\').Trim('\\', ' ');
        }
    }
}
