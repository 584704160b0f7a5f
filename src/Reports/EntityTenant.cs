using System;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Reports
{
	/// <summary> 
	/// A class containing specific entity parameter values 
    /// </summary>
    public class EntityTenantCollection : WrProtectedList<EntityTenant>
    {
        private PageInfo pageInfo => PageInfoCache.GetPageInfo(true);

        /// <summary>
        /// Class constructor with a PageInfo parameter
        /// </summary>
        [Obsolete("No parameter is currently required")]
        public EntityTenantCollection(PageInfo pageInfo) : this() { }

	    public EntityTenantCollection()
	    {
	        
	    }

        /// <summary>
        /// Each tenant is copied, so changes to one collection's items do not reach the other.
        /// </summary>
        public EntityTenantCollection(EntityTenantCollection other) : this()
	    {
	        foreach (EntityTenant entityTenant in other)
	        {
                Add(new EntityTenant(entityTenant));
	        }
	    }

	    /// <summary>
	    /// Moves the tenants to another entity, keeping each column and parameter id.
	    /// </summary>
	    public EntityTenantCollection(EntityTenantCollection other, string entityName) : this()
	    {
	        foreach (EntityTenant tenant in other)
	        {
	            Add(new EntityTenant(entityName, tenant.ColumnName, tenant.ParameterId));
	        }
	    }

	    /// <summary>
        ///  Determines wether the <see cref="EntityTenantCollection"/> contains the specified 
        /// <see cref="EntityTenant"/>.
        /// </summary>
        /// <param name="entityTenant">The object to locate in the collection.</param>
        /// <returns>
        /// A value of <see langword="true"/> if the collection contains <paramref name="entityTenant"/>;
        /// otherwise a value of <see langword="false"/>.
        /// </returns>
        public bool Contains(EntityTenant entityTenant)
		{
			foreach (EntityTenant TempEntityTenant in this)
			{
				if (TempEntityTenant.IsEqual(entityTenant))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Adds the tenant parameters
		/// </summary>
        public void Add(string entityName, string colName, string parameterId)
		{
            Add(new EntityTenant(entityName, colName, parameterId));
		}

		/// <summary>
		/// Gets or sets the delimited string value for this collection
		/// </summary>
		public string DelimitedString
		{
			get
			{
				// The stored form is entity|^|column|^|parameter, with entries joined by "|~|",
				// and it matches the setter below.
				return GetDelimitedString(true, "|~|", "|^|");
			}
			set
			{
                // UpdateCheck runs even when the string is empty, since the collection is cleared
                // anyway.
                UpdateCheck();
				Clear();
				if (!string.IsNullOrEmpty(value))
				{
					string[] parameters = Utilities.SplitString(value, "|~|");
					foreach (string parameter in parameters)
					{
						string[] all = Utilities.SplitString(parameter, "|^|");
                        // Each entry must hold three parts; fewer causes an index exception
                        // partway through, leaving the entries read so far in place.
                        Add(new EntityTenant(all[0], all[1], all[2]));
					}
				}
			}
		}

        /// <summary>
        /// A DB user defined string used for display.  Combines the name and the delimiters
        /// </summary>
        public string DisplayString
        {
            get
            {
                // Display forms leave out the entity name, so they cannot be parsed back.
                return GetDelimitedString(false, ", ", " - ");
            }
        }

        /// <summary>
        /// A DB user defined string used for display.  Combines the name and the delimiters
        /// </summary>
        public string TooltipString
        {
            get
            {
                return GetDelimitedString(false, "\r\n", " - ");
            }
        }

		private string GetDelimitedString(bool fullKey, string mainDelimiter, string subDelimiter)
		{
			string returnString = "";
			foreach (EntityTenant tenantCol in this)
			{
				if (returnString != "")
				{
					returnString += mainDelimiter;
				}
			    if (fullKey)
			    {
                    returnString += tenantCol.EntityName + subDelimiter;
                }
			    returnString += tenantCol.ColumnName + subDelimiter + tenantCol.ParameterId;
			}
			return returnString;
		}
	}
	/// <summary>
	/// A class containing specific entity parameter values
	/// </summary>
	public class EntityTenant : WrProtectedObject
    {
        private PageInfo pageInfo => PageInfoCache.GetPageInfo(true);
        private string colName;
        private string parameterId;
        private string entityName;

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <remarks>
        /// This class constructor used to have a first
        /// parameter of type PageInfo, but it is unnecessary. This
        /// constructor is an overload that forces a compiler error if
        /// pageInfo is not omitted, effectively deprecating this constructor.
        /// </remarks>
        [Obsolete("PageInfo parameter is no longer required")]
        public EntityTenant(PageInfo pageInfo, string entityName, string colName, string parameterId) : this(entityName, colName, parameterId) { }

        /// <summary>
        /// Class constructor
        /// </summary>
        public EntityTenant(string entityName, string colName, string parameterId)
	    {
	        this.entityName = entityName;
            this.colName = colName;
            this.parameterId = parameterId;
	    }

	    public EntityTenant(EntityTenant other)
	    {
	        entityName = other.entityName;
	        colName = other.colName;
	        parameterId = other.parameterId;
        }

	    internal void MarkAsStatic()
	    {
	        IsStatic = true;
	    }

		/// <summary>
		/// The name
		/// </summary>
		public string Name
		{
			get
			{
				// Builds the id-form key entityId.column and maps it back to a display mnemonic.
				return pageInfo.GetMnemonicFromId(string.Format("{0}.{1}", pageInfo.GetIdFromMnemonic(entityName), colName));
			}
		}

		/// <summary>
		/// Entity name
		/// </summary>
		public string EntityName
		{
			get
			{
				return entityName;
			}
		}

		/// <summary>
		/// The DB Column Name
		/// </summary>
		public string ColumnName
		{
			get
			{
				return colName;
			}
		}

		/// <summary>
		/// ParameterId
		/// </summary>
		public string ParameterId
		{
			get
			{
				return parameterId;
			}
		}

        /// <summary>
        /// The parameter's value.  Can be null if the value doesn't exist.
        /// </summary>
        public string ParamValue
		{
			get
            {
                Parameter parameter = pageInfo.SetupData.Parameters.GetItem(parameterId, true);
			    // Whitespace-only values count as unset and give null.
			    if (parameter != null 
                    && parameter.Value.Trim() != "")
			    {
			        return parameter.Value;
			    }
			    return null;
			}
        }

        /// <summary>
        /// Is true if the parameter exists within the report setup
        /// </summary>
        public bool ParamExists
        {
	        get { return pageInfo.SetupData.Parameters.GetItem(parameterId, true) != null; }
        }

        /// <summary>
        /// The data type of the parameter as defined in the DB
        /// </summary>
        public int ParamType
        {
            get
            {
                // Unlike ParamValue, this has no null check, so a missing parameter throws here.
                return pageInfo.SetupData.Parameters.GetItem(parameterId, true).DataType;
            }
        }

        /// <summary>
        /// Checks if this instance is an equal match
        /// </summary>
        /// <param name="entityTenant">The entity tenant.</param>
        public bool IsEqual(EntityTenant entityTenant)
	    {
	        // Matches on entity and column only; the parameter id is ignored, so two tenants with
	        // different parameters count as duplicates.
	        return entityName == entityTenant.entityName && colName == entityTenant.colName;
	    }

        /// <summary>
        /// Returns a filter object that is built off of the parameter value.
        /// </summary>
        /// <param name="addSchema">Applicable only when useDbNames is True</param>
        public string GetFilterString(bool useEntityNames, bool useDbNames, bool isDataSetFilter, bool useColumnDelimiters, bool isFilterDropdown, DbConnect dbConnect, ReportJoinCollection joins, bool setColumnAlias, bool addSchema)
	    {
            // A missing parameter is an error, not a pass-through, so no query runs without tenant
            // filtering.
            if (!ParamExists)
            {
                throw (new Exception("Error - The tenant parameter for " + colName + " doesn't exist."));
            }

	        Filter filter = new Filter(pageInfo);

            filter.SaveName = string.Format("{0}.{1}", pageInfo.GetIdFromMnemonic(entityName), colName);
            // "{null}" is only a placeholder; the steps below either replace it or throw.
            filter.Value = ParamValue != null ? ParamValue : "{null}";   // Default tenant value is null 
            if (ParamValue != null)
            {
                // Check for {DisableTenancy} and return null
                if (ParamValue.ToLower() == "{disabletenancy}")
                    return null;

                filter.Value = ParamValue.Trim() != "" ? ParamValue : "";
            }

            // No error is thrown if a tenant isn't set for a Text column, we allow this because
            // the SchedulerModel uses PRead/Write Security and utilizes <null>
            if (ParamValue == null && ParamType == Constants.DataType.Character)
            {
                filter.Value = "";
                filter.DataType = ParamType;
            }
            else if (ParamValue == null)
            {
                throw (new Exception("Error - The tenant parameter for " + colName + " is not set to a valid value."));
            }
            
	        filter.Operator = wrFilterOperator.EqualTo;

	        // This comparison is built before the join check so it can be paired with the
	        // empty-value form below.
	        string sqlString = filter.GetSqlCompareString(useEntityNames, useDbNames, isDataSetFilter, useColumnDelimiters, isFilterDropdown, dbConnect, null, setColumnAlias, addSchema);

	        bool joinWasOuter = false;

            // If the tenant column's entity sits on the nullable side of an outer join, an
            // equality filter alone would drop the unmatched rows. A FullOuter join anywhere in
            // the report sets the flag regardless of entity.
            foreach (Join join in joins)
            {
                switch (join.Type)
                {
                    case JoinType.LeftOuter:
                        if (filter.ContainsEntity(join.ToEntity.Name))
                        {
                            joinWasOuter = true;
                        }
                        break;
                    case JoinType.RightOuter:
                        if (filter.ContainsEntity(join.FromEntity.Name))
                        {
                            joinWasOuter = true;
                        }
                        break;
                    case JoinType.FullOuter:
                        joinWasOuter = true;
                        break;
                }
            }

            if (joinWasOuter)
            {
                // The empty-value comparison lets rows through when the outer side has no match,
                // giving "(col = v OR empty/null compare)".
                filter.Value = "";
                string sqlStringNull = filter.GetSqlCompareString(useEntityNames, useDbNames, isDataSetFilter, useColumnDelimiters, isFilterDropdown, dbConnect, null, setColumnAlias, addSchema);
                sqlString = string.Format("({0} OR {1})", sqlString, sqlStringNull);
            }

            return sqlString;
        }
	}
}
