/*
 * Holds one report column's layout and sort settings, plus optional ETL type metadata. Its
 * position is looked up from the report's column list, and its sort expression is converted
 * between alias and id forms when saved.
 */
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class Column
    {
        private PageInfo pageInfo;

        public Column(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
            // Width starts from the static DefaultWidth at construction time. Changing
            // DefaultWidth affects only columns created afterwards.
            this.Width = DefaultWidth;
        }

        public int Index
        {
            // Computed on each read from the column's position in the report's Columns rather than
            // stored, so it follows reordering.
            get { return pageInfo.Report.Columns.IndexOf(this); }
        }

        public int Width { get; set; }
        public string Label { get; set; }
        public bool IsHidden { get; set; }
        public string SortBy { get; set; }
        public static int DefaultWidth = 100;

        public bool IsSortByFormula
        {
            // A sort value starting with "=" is a formula; a null SortBy is not.
            get { return this.SortBy != null && this.SortBy.StartsWith("="); }
        }

        /// <summary>
        /// The stored form: reading converts aliases in SortBy to ids, and writing converts ids
        /// back to aliases before assigning SortBy.
        /// </summary>
        public string SaveSortBy
        {
            get { return Utilities.ConvertAliasToId(pageInfo, this.SortBy); }
            set { this.SortBy = Utilities.ConvertIdToAlias(pageInfo, value); }
        }

        public ColumnEtlMetadata EtlMetadata { get; set; }
    }

    /// <summary>
    /// Carries a column's data type id for ETL. The parameterless constructor leaves DataTypeId
    /// null.
    /// </summary>
    public class ColumnEtlMetadata
    {
        public string DataTypeId { get; set; }

        public ColumnEtlMetadata() { }

        public ColumnEtlMetadata(string dataTypeId)
        {
            this.DataTypeId = dataTypeId;
        }
    }
}
