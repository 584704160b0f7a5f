using System;
using System.Data;
using System.Linq;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Roles
{
    /// <summary>
    /// The roles of the configuration ("role" table), with those of a parent configuration.
    /// </summary>
    public class RoleCollection : ConfigCollection<Role>
    {
        /// <summary>The role used when the configuration has none: it overrides nothing and allows everything.</summary>
        private readonly Role defaultRole = new Role() { Id = "" };

        /// <summary>Creates an empty collection.</summary>
        public RoleCollection() : base(true)
        {
        }

        /// <summary>Loads the roles from the "role" table.</summary>
        public RoleCollection(PageInfo pageInfo, DataTable dt, bool isStatic = false) : this()
        {
            Clear();
            IsStatic = isStatic;
            SetParentCollection(pageInfo.SetupData.ParentConfig?.Roles);

            if (dt != null)
            {
                Utilities.VerifyColumnName(dt, "id");

                foreach (DataRow dr in dt.Rows)
                {
                    var role = new Role();
                    role.LoadData(dr);
                    role.IsStatic = isStatic;
                    Add(role);
                }
            }
        }

        /// <summary>
        /// Returns the role by id, or by name when isName is set; null when there is none.
        /// </summary>
        public Role GetRole(string idOrName, bool isName)
        {
            if (string.IsNullOrEmpty(idOrName))
            {
                return null;
            }

            if (!isName)
            {
                return GetObjectById(idOrName);
            }

            return this.FirstOrDefault(r => string.Equals(r.Name, idOrName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first role marked active, or null.
        /// </summary>
        public Role FindActive()
        {
            return this.FirstOrDefault(r => r.IsActive);
        }

        /// <summary>
        /// The role of General.ActiveRoleId, else the role marked active, else a role that
        /// overrides nothing and allows everything.
        /// </summary>
        public Role ActiveRole
        {
            get
            {
                return GetRole(pageInfo.SetupData.General.ActiveRoleId, false) ?? FindActive() ?? defaultRole;
            }
        }

        /// <summary>Writes the local roles into the "role" table.</summary>
        public void SaveData(DataSet ds)
        {
            foreach (Role role in IterateLocal())
            {
                role.SaveData(ds);
            }
        }

        /// <summary>Returns a copy of the collection (local roles copied, same parent).</summary>
        public RoleCollection Clone()
        {
            var roles = new RoleCollection();
            roles.ParentCollection = this.ParentCollection;
            foreach (Role role in IterateLocal())
            {
                roles.Add(role.Clone());
            }
            return roles;
        }
    }
}
