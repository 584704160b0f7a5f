using System.Text.RegularExpressions;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    ///   Contains metadata properties that can be applied to data model columns.
    /// </summary>
    public class EntityColumnMetadata : WrProtectedObject
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        ///   Allows an entity column to be whether its source, query or fixed.
        /// </summary>
        private EntityColumnSource columnSource;

        private string columnName;

        private string columnType;

        /// <summary>
        ///   Holds the fixed value if the column is fixed.
        /// </summary>
        private string columnValue;

        private string dateFormat;

        private string filterColumnName;

        private FilterableType isFilterable = FilterableType.Default;

        private ConditionalBoolean isSortable;

        private ConditionalBoolean isVisible;

        private string mnemonicName;
        private string columnDescription;

        private string sortAndGroupByFormula;
        private bool sqlFormulaSetForAggsInDB;

        /// <summary>
        ///   Initializes a new instance of the <see cref="EntityColumnMetadata" />
        ///   class, which represents default column metadata when nothing is specified.
        /// </summary>
        /// <param name="columnName">The column full name to be matched with an <see cref="EntityColumn"/>.</param>
        public EntityColumnMetadata(string columnName)
        {
            ColumnSource = EntityColumnSource.Data;

            ColumnName = columnName; // Throws UpdateCheck...no problem
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="EntityColumnMetadata" />
        ///   class.
        /// </summary>
        /// <param name="columnName">The column name to be matched with an <see cref="EntityColumn" />.</param>
        /// <param name="columnType">The target column data type.</param>
        /// <param name="mnemonicName">The target column name within the report.</param>
        /// <param name="columnDescription">The target column description.</param>
        /// <param name="filterColumnName">The target column's filter column name.</param>
        /// <param name="sortAndGroupByFormula">The target column on which to sort and group.</param>
        /// <param name="dateFormat">the target column's date format</param>
        /// <param name="isVisible">A boolean indicating whether the target column should be visible in the client.</param>
        /// <param name="isFilterable">A boolean indicating whether the target column is filterable in the client.</param>
        /// <param name="isSortable">A boolean indicating whether the target column is sortable in the client.</param>
        public EntityColumnMetadata(
            string columnName,
            string columnType,
            string mnemonicName,
            string columnDescription,
            string filterColumnName,
            string sortAndGroupByFormula,
            string dateFormat,
            ConditionalBoolean isVisible,
            FilterableType isFilterable,
            ConditionalBoolean isSortable) : this(columnName, columnType, mnemonicName, columnDescription, filterColumnName, sortAndGroupByFormula, dateFormat, isVisible, isFilterable, isSortable, EntityColumnSource.Data, null)
        {
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="EntityColumnMetadata" />
        ///   class.
        /// </summary>
        /// <param name="columnName">The column name to be matched with an <see cref="EntityColumn" />.</param>
        /// <param name="columnType">The target column data type.</param>
        /// <param name="mnemonicName">The target column name within the report.</param>
        /// <param name="columnDescription">The target column description.</param>
        /// <param name="filterColumnName">The target column's filter column name.</param>
        /// <param name="sortAndGroupByFormula">The target column on which to sort and group.</param>
        /// <param name="dateFormat">the target column's date format</param>
        /// <param name="isVisible">A boolean indicating whether the target column should be visible in the client.</param>
        /// <param name="isFilterable">A boolean indicating whether the target column is filterable in the client.</param>
        /// <param name="isSortable">A boolean indicating whether the target column is sortable in the client.</param>
        /// <param name="columnSource">The column source.  Values can be EntityColumnSource.Data, EntityColumnSource.Query, EntityColumnSource.Fixed.</param>
        /// <param name="columnValue">The column value.</param>
        public EntityColumnMetadata(
            string columnName,
            string columnType,
            string mnemonicName,
            string columnDescription,
            string filterColumnName,
            string sortAndGroupByFormula,
            string dateFormat,
            ConditionalBoolean isVisible,
            FilterableType isFilterable,
            ConditionalBoolean isSortable,
            EntityColumnSource columnSource,
            string columnValue) 
        {
            ColumnSource = columnSource;

            ColumnName = columnName; // Throws UpdateCheck...no problem
            ColumnType = columnType;
            // Only non-blank names are trimmed; null, empty or whitespace-only input is stored
            // unchanged.
            MnemonicName = !string.IsNullOrWhiteSpace(mnemonicName)
                ? mnemonicName.Trim()
                : mnemonicName;
            ColumnDescription = columnDescription;

            FilterColumnName = filterColumnName;
            IsVisible = isVisible;
            IsFilterable = isFilterable;
            IsSortable = isSortable;
            ColumnValue = columnValue;

            DateFormat = dateFormat;
            SortAndGroupByFormula = sortAndGroupByFormula;
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="EntityColumnMetadata" /> class, clones the properties from the given EntityColumnMetadata object
        /// </summary>
        public EntityColumnMetadata(EntityColumnMetadata other, string oldEntityId, string newEntityId)
        {
            ColumnSource = other.ColumnSource;
            ColumnName = other.columnName;
            ColumnType = other.columnType;
            MnemonicName = other.mnemonicName;
            ColumnDescription = other.columnDescription;
            FilterColumnName = other.filterColumnName;
            IsVisible = other.isVisible;
            IsFilterable = other.isFilterable;
            IsSortable = other.isSortable;
            ColumnValue = other.ColumnValue;
            DateFormat = other.dateFormat;
            SortAndGroupByFormula = other.sortAndGroupByFormula;
            // Clearing IsStatic here lets SetSortAndGroupByFormula and the other setters change
            // the copy later without tripping UpdateCheck.
            IsStatic = false; //Certain properties, like Sort and Group By Formula, will fail if IsStatic is true, so we force the clone to not be static.

            // Only fixed or query values that name the old entity need rewriting; with equal ids
            // or no value the copy keeps ColumnValue as is.
            if (oldEntityId != newEntityId && !string.IsNullOrEmpty(ColumnValue))
            {
                string oldValue = ColumnValue;
                // The old id is escaped in the pattern, so any regex characters in it match literally.
                // For example, with old "E1" and new "E2", "E1.Amount" becomes
                // "E2.Amount"; the pattern is not anchored, so a match can start partway into the
                // value, and every reference in the value is rewritten.
                ColumnValue = Regex.Replace(ColumnValue, Regex.Escape(oldEntityId ?? string.Empty) + "\\.(?=.)", m => newEntityId + ".");
                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"ColumnValue: {oldValue} ==> {ColumnValue}");
                }
            }
        }

        /// <summary>
        ///   Indicates whether this column is a fixed value within the report, similar to a fixed filter.
        /// </summary>
        public EntityColumnSource ColumnSource
        {
            get { return columnSource; }
            set
            {
                // Every setter skips UpdateCheck when the value is unchanged, so assigning the
                // same value to a static instance does not go through the check.
                if (columnSource != value)
                {
                    UpdateCheck();
                    columnSource = value;
                }
            }
        }

        internal void SetColumnValue(string columnValue)
        {
            // Saves the static flag so a static instance can still take an internal value, then
            // restores it so public setters stay guarded.
            bool is_static = IsStatic; // Temp store...
            IsStatic = false; // Work around as this columnValue is for internal use only...not really public API
            // This assignment runs while IsStatic is false, so UpdateCheck sees a non-static
            // object if the value differs.
            ColumnValue = columnValue;
            IsStatic = is_static; // Revert...
        }

        internal void SetSortAndGroupByFormula(string value)
        {
            // Same save, clear and restore pattern as SetColumnValue, applied to the formula.
            bool is_static = IsStatic; // Temp store...
            IsStatic = false; // Work around as this columnValue is for internal use only...not really public API
            SortAndGroupByFormula = value;
            IsStatic = is_static; // Revert...
        }

        /// <summary>
        ///     Gets or sets the column's static fixed value.
        /// </summary>
        public string ColumnValue
        {
            get { return columnValue; }
            set
            {               
                if (columnValue != value)
                {
                    UpdateCheck();
                    columnValue = value;
                }
            }
        }

        /// <summary>
        ///   Returns the column name being represented in this object
        /// </summary>
        public string ColumnName
        {
            get { return columnName; }
            // The setter is private, so the name is fixed after construction.
            private set
            {
                if (columnName != value)
                {
                    UpdateCheck();
                    columnName = value;
                }
            }
        }

        /// <summary>
        ///   Gets or sets the column to use when sorting and grouping this column.
        /// </summary>
        /// <remarks> This is an advanced configuration option use with caution.</remarks>
        public string SortAndGroupByFormula
        {
            get { return sortAndGroupByFormula; }
            set
            {
                if (sortAndGroupByFormula != value)
                {
                    UpdateCheck();
                    sortAndGroupByFormula = value;
                }
            }
        }

        /// <summary>
        /// Tells Lanvalin whether it should set up an SQL formula for this column due to the column's set SortAndGroupByFormula. If this is false, then the column
        ///  Will be grouped by in the client. This property is for internal use only.
        /// </summary>
        public bool SqlFormulaSetForAggsInDB
        {
            get { return sqlFormulaSetForAggsInDB; }
            set
            {
                if (sqlFormulaSetForAggsInDB != value)
                {
                    UpdateCheck();
                    sqlFormulaSetForAggsInDB = value;
                }
            }
        }

        /// <summary>
        ///   Gets or sets the column's date format. Only used if the column data type is DateTime.
        /// </summary>
        public string DateFormat
        {
            get { return dateFormat; }
            set
            {
                if (dateFormat != value)
                {
                    UpdateCheck();
                    dateFormat = value;
                }
            }
        }

        /// <summary>
        ///   Gets or sets the target column database type.
        /// </summary>
        public string ColumnType
        {
            get { return columnType; }
            set
            {
                if (columnType != value)
                {
                    UpdateCheck();
                    columnType = value;
                }
            }
        }

        /// <summary>
        ///   Gets or sets the target column name.
        /// </summary>
        public string MnemonicName
        {
            get { return mnemonicName; }
            set
            {
                if (mnemonicName != value)
                {
                    UpdateCheck();
                    mnemonicName = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the column's description.
        /// </summary>
        public string ColumnDescription
        {
            get { return columnDescription; }
            set
            {
                if (columnDescription != value)
                {
                    UpdateCheck();
                    columnDescription = value;
                }
            }
        }

        /// <summary>
        ///   Gets or sets the column name of the target column containing the filter value.
        /// </summary>
        public string FilterColumnName
        {
            get { return filterColumnName; }
            set
            {
                if (filterColumnName != value)
                {
                    UpdateCheck();
                    filterColumnName = value;
                }
            }
        }

        /// <summary>
        ///   Gets or sets the target column's visibility state.
        /// </summary>
        public ConditionalBoolean IsVisible
        {
            get { return isVisible; }
            set
            {
                if (isVisible != value)
                {
                    UpdateCheck();
                    isVisible = value;
                }
            }
        }

        /// <summary>
        ///   Indicates whether the target column is dynamically filterable.
        /// </summary>
        /// <remarks>This a read-only property, it is based upon the IsFilterable value</remarks>
        public ConditionalBoolean IsDynamicFilterable
        {
            // All counts as both dynamic and static; Default and None give False.
            get
            {
                if (IsFilterable != FilterableType.All && this.IsFilterable != FilterableType.Dynamic)
                    return ConditionalBoolean.False;
                else
                    return ConditionalBoolean.True;
            }
        }

        /// <summary>
        ///   Indicates whether the target column is statically filterable.
        /// </summary>
        /// <remarks>This a read-only property, it is based upon the IsFilterable value</remarks>
        public ConditionalBoolean IsStaticFilterable
        {
            get
            {
                if (IsFilterable != FilterableType.All && this.IsFilterable != FilterableType.Static)
                    return ConditionalBoolean.False;
                else
                    return ConditionalBoolean.True;
            }
        }

        /// <summary>
        ///   Gets or sets the target column's filterability state.
        /// </summary>
        public FilterableType IsFilterable
        {
            get { return isFilterable; }
            set
            {
                if (isFilterable != value)
                {
                    UpdateCheck();
                    isFilterable = value;
                }
            }
        }

        /// <summary>
        ///   Gets or sets the target column's sortability state.
        /// </summary>
        public ConditionalBoolean IsSortable
        {
            get { return isSortable; }
            set
            {
                if (isSortable != value)
                {
                    UpdateCheck();
                    isSortable = value;
                }
            }
        }

        /// <summary>
        ///   Returns true if at least one data model override property is defined in the metadata object.
        /// </summary>
        /// <returns>A <see cref="bool" /> indicating whether at least one property is overriden.</returns>
        public bool HasOverride
        {
            get
            {
                // ColumnDescription, DateFormat, SortAndGroupByFormula and ColumnValue are left
                // out of this test, so setting only those does not count as an override.
                return (
                           // Check for overrides on SRD files...
                           !string.IsNullOrWhiteSpace(ColumnType)
                           || !string.IsNullOrWhiteSpace(MnemonicName)
                           || !string.IsNullOrWhiteSpace(FilterColumnName)
                           || IsVisible != ConditionalBoolean.Default
                           || IsFilterable != FilterableType.Default
                           || IsSortable != ConditionalBoolean.Default
                       );
            }
        }

        /// <summary>
        ///   Parses a boolean value, or a character string like: 'all', 'none', 'true', 'false', 'static', 'dynamic' into a FilterableType value
        /// </summary>
        public static FilterableType ParseFilterableType(string value)
        {
            // Null or empty input, and any word not listed below, maps to Default rather than
            // throwing.
            if (string.IsNullOrEmpty(value))
                return FilterableType.Default;

            // ToLower uses the current culture, so a culture with different case rules can change
            // how these words match.
            switch (value.ToLower())
            {
                case "true":
                case "all":
                    return FilterableType.All;
                case "false":
                case "none":
                    return FilterableType.None;
                case "dynamic":
                    return FilterableType.Dynamic;
                case "static":
                    return FilterableType.Static;
                default:
                    return FilterableType.Default;
            }
        }

    }
}
