/*
 * Holds one group filter: a column name, a group name and a min or max operator, all shared with
 * one PageInfo given at construction. The Save properties turn mnemonic names into ids for storage
 * and back when loading. The group name is either the EntireDataSet marker, kept as it is, or an
 * entity or entity.column mnemonic. The DataType and EffectiveDataType properties are worked out
 * on first read and then cached.
 */
using System;
using System.Xml.XPath;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	public class GroupFilter
	{
        private PageInfo pageInfo;

        #region Data members

		private string name;
		private string groupName;
		private wrGroupFilterOperator foperator;
	    public static string ForEntireDataSet = "EntireDataSet";
        /// <summary>
        /// -1 means the value has not been worked out yet. Once set, it is never reset, so changing
        /// Name later does not refresh these cached types.
        /// </summary>
        private int dataType = -1;
        private int effectiveDataType = -1;
        #endregion

	    public GroupFilter(PageInfo pageInfo)
		{
            this.pageInfo = pageInfo;
		}

		#region Properties

		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		public string EntityName
		{
			get
			{
                return Utilities.GetEntityName(Name);
			}
		}

		public string SaveName
		{
			get
			{
				return pageInfo.GetIdFromMnemonic(Name);
			}
			set
			{
				Name = pageInfo.GetMnemonicFromId(value);
			}
		}

		public string GroupName
		{
			get
			{
				return groupName;
			}
			set
			{
				groupName = value;
			}
		}

		public string SaveGroupName
		{
			get
			{
                // The EntireDataSet marker is not a mnemonic, so it is stored as it is instead of
                // being looked up as an id.
                return IsEntireDataSet ? GroupName : pageInfo.GetIdFromMnemonic(GroupName);
			}
			set
			{
                GroupName = value == ForEntireDataSet ? value : pageInfo.GetMnemonicFromId(value);
			}
		}

        public bool IsEntireDataSet
        {
            get
            {
                return GroupName == ForEntireDataSet;
            }
        }

		public string GroupEntityName
		{
			get
			{
                return Utilities.GetEntityName(GroupName);
			}
		}

		public string GroupColumnName
		{
			get
			{
				// A group name with no dot names a whole entity, so there is no column part and
				// this returns null. A null GroupName throws here.
				if (GroupName.IndexOf(".") != -1)
				{
                    return Utilities.GetColumnName(GroupName);
				}
				else
				{
					return null;
				}
			}
		}

		public wrGroupFilterOperator Operator
		{
			get
			{
				return foperator;
			}
			set
			{
				foperator = value;
			}
		}

		public string OperatorText
		{
			get
			{
				switch (foperator)
				{
                    case wrGroupFilterOperator.Minimum:
						return "min";
                    case wrGroupFilterOperator.Maximum:
						return "max";
					default:
						// Any unknown operator reads as "min". The setter below also maps any text
						// other than an exact, lower-case "max" to Minimum.
						return "min";
				}
			}
			set
			{
				switch (value)
				{
					case "min":
                        foperator = wrGroupFilterOperator.Minimum;
						break;
					case "max":
                        foperator = wrGroupFilterOperator.Maximum;
						break;
					default:
                        foperator = wrGroupFilterOperator.Minimum;
						break;
				}
			}
		}

        public bool IgnoreOtherGroups
        {
            get;
            set;
        }

		public string DisplayOperatorText
		{
			get
			{
				switch (foperator)
				{
                    case wrGroupFilterOperator.Minimum:
						return "Minimum";
                    case wrGroupFilterOperator.Maximum:
						return "Maximum";
					default:
						// Only values outside Minimum and Maximum reach this branch, and for them
						// OperatorText gives "min".
						return OperatorText;
				}
			}
		}

        public int DataType
        {
            get
            {
                if (dataType == -1)
                {
                    EntityColumn entityColumn = pageInfo.Report.Entities.EntityColumns.GetColumn(Name,null);
                    // A column that is not found in the report's entities is treated as Character.
                    dataType = entityColumn != null ? entityColumn.DataType : Constants.DataType.Character;
                }
                return dataType;
            }
        }

        public int EffectiveDataType
        {
            get
            {
                if (effectiveDataType == -1)
                {
                    effectiveDataType = DataType;

                    // DateTime is narrowed by the setup's DateTimeTreatedAs setting. If that
                    // setting matches none of the three cases, the value stays DateTime.
                    if (effectiveDataType == Constants.DataType.DateTime)
                    {
                        switch (pageInfo.SetupData.General.DateTimeTreatedAs)
                        {
                            case wrDateTimeTreatedAs.Date:
                                effectiveDataType = Constants.DataType.Date;
                                break;
                            case wrDateTimeTreatedAs.DateTime:
                                effectiveDataType = Constants.DataType.DateTimeType;
                                break;
                            case wrDateTimeTreatedAs.Time:
                                effectiveDataType = Constants.DataType.Time;
                                break;
                        }
                    }

                    EntityColumnMetadata metaColumn = pageInfo.SetupData.Entities.GetColumnMetaData(Name, false);
                    // A non-blank ColumnType in the column metadata wins over both the entity type
                    // and the DateTime mapping above.
                    if (metaColumn != null && !String.IsNullOrWhiteSpace(metaColumn.ColumnType))
                    {
                       effectiveDataType = EntityColumn.GetDataType(metaColumn.ColumnType);
                    }
                }
                return effectiveDataType;
            }
        }

        #endregion

	    public bool IsEntityBreak(String entityName)
        {
            // This is true only when the filter groups by an entity rather than the whole data set
            // and GroupName exactly equals the given name.
            return !IsEntireDataSet && GroupName == entityName;
        }
	}
}
