/*
 * Models the columns of a report suggested from a search phrase. Each chosen data object, field
 * and aggregate is turned into the cell text, header, group break, data type and cell type a
 * report needs. A sentinel field name for revenue is special-cased throughout as the product of
 * quantity and unit price, since it is not a stored column. The column collection can put group-by
 * columns first and can tell whether every column is an ungrouped aggregate; a small holder keeps
 * chart cell ids.
 */
using System.Collections.Generic;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Common;
using QuaneVo.Api.Composite;
using QuaneVo.Api.Composite.Dashboard;
using QuaneVo.Api.Reports;
using QuaneVo.Api.TabularReports;
using QuaneVo.Api.Widgets;


namespace QuaneVo.Api.Visualization
{
    public class SuggestionCollection : List<Suggestion>
    {
    }

    public class SuggestionColumn
    {
        /// <summary>
        /// Sentinel FieldName that each property below checks first. It has no real column, so its
        /// header, formula and data type come from literals rather than setup data.
        /// </summary>
        public static string RevenueColumnName = "Order Detail.{revenue}";
        private PageInfo pageInfo;
        private Entity entity;

        public string CategoryName;
        public string DataObjectName; // also known as entity name
        public string FieldName;
        public CellAggFunction.AggMethod AggregateType;
        public bool GroupBy;
        public bool OrderBy;
        public bool AscendingOrder = true;

        /// <summary>
        /// Leaves the other fields at their defaults for the XML reader to fill. pageInfo is still
        /// needed because Entity and DataType read setup data through it.
        /// </summary>
        public SuggestionColumn(PageInfo pageInfo) // for serialized xml
        {
            this.pageInfo = pageInfo;
        }

        public SuggestionColumn(PageInfo pageInfo, string categoryName, string dataObjectName, string fieldName, CellAggFunction.AggMethod aggregateType, bool groupBy, bool orderBy, bool ascendingOrder)
        {
            this.pageInfo = pageInfo;
            CategoryName = categoryName;
            DataObjectName = dataObjectName;
            FieldName = fieldName;
            AggregateType = aggregateType;
            GroupBy = groupBy;
            OrderBy = orderBy;
            AscendingOrder = ascendingOrder;
        }

        /// <summary>
        /// A column with no data object name stands for the entity itself. For a Count aggregate,
        /// CellText then uses aggcount instead of aggdistinctcount.
        /// </summary>
        public bool IsEntityOnly
        {
            get { return DataObjectName == null; }
        }

        public Entity Entity
        {
            get { return pageInfo.SetupData.Entities.GetEntity(EntityNameDotFieldName, false, true); }
        }

        public string ColumnHeaderText
        {
            get
            {
                if (FieldName == RevenueColumnName)
                {
                    return "Revenue";
                }
                return FieldName;
            }
        }

        public string GroupBreakName
        {
            get
            {
                if (FieldName == RevenueColumnName)
                {
                    return "={Order Detail.Quantity}*{Order Detail.UnitPrice}";
                }
                return (EntityNameDotFieldName);
            }
        }

        public string EntityNameDotFieldName
        {
            get
            {
                // Example: data object Orders and field Freight give Orders.Freight; a null data
                // object gives text that starts with the dot.
                return string.Format("{0}.{1}", DataObjectName, FieldName);
            }
        }

        public string CellText
        {
            get
            {
                // build identifier text
                string identifier = EntityNameDotFieldName;
                // For revenue the identifier is the product formula. With no aggregate it is the
                // full ={Order Detail.Quantity}*{Order Detail.UnitPrice}. With an aggregate the
                // leading ={ and the closing } are left off so the wrapper below adds them, e.g.
                // Sum gives =aggsum({Order Detail.Quantity}*{Order Detail.UnitPrice}).
                if (FieldName == RevenueColumnName) identifier = string.Format("{0}Order Detail.Quantity}}*{{Order Detail.UnitPrice{1}", AggregateType == CellAggFunction.AggMethod.None ? "={" : "", AggregateType == CellAggFunction.AggMethod.None ? "}" : "");

                // build the text of our suggested column cell
                switch (AggregateType)
                {
                    // Doubled braces in the format strings are literal braces, so Sum on
                    // Orders.Freight yields =aggsum({Orders.Freight}). A method with no case here
                    // returns the bare identifier.
                    case CellAggFunction.AggMethod.None:
                        return identifier;
                    case CellAggFunction.AggMethod.Sum:
                        return string.Format("=aggsum({{{0}}})", identifier);
                    case CellAggFunction.AggMethod.Count:
                        return string.Format("={0}({{{1}}})", IsEntityOnly ? "aggcount" : "aggdistinctcount", identifier);
                    case CellAggFunction.AggMethod.Average:
                        return string.Format("=aggavg({{{0}}})", identifier);
                    case CellAggFunction.AggMethod.Min:
                        return string.Format("=aggmin({{{0}}})", identifier);
                    case CellAggFunction.AggMethod.Max:
                        return string.Format("=aggmax({{{0}}})", identifier);
                    default:
                        return identifier;
                }
            }
        }

        public int DataType
        {
            get
            {
                // Revenue has no column to look up, so it returns the same value 2 that the search
                // code uses for it. Other fields take their column's FormatDataType.
                if (FieldName == RevenueColumnName) return 2;
                return pageInfo.SetupData.Entities.GetColumn(EntityNameDotFieldName, false).FormatDataType;
            }
        }

        public CellType CellType
        {
            get
            {
                if (FieldName == RevenueColumnName)
                {
                    return CellType.Formula;
                }
                // Any aggregate makes the cell a formula, because CellText then begins with =.
                if (AggregateType != CellAggFunction.AggMethod.None)
                {
                    return CellType.Formula;
                }
                return CellType.Data;
            }
        }
    }

    public class SuggestionColumnCollection : List<SuggestionColumn>
    {
        /// <summary>
        /// Stable partition with group-by columns first and the rest after, each group keeping its
        /// order; e.g. A, B(group), C, D(group) becomes B, D, A, C. It returns a new collection and
        /// leaves this one unchanged.
        /// </summary>
        public SuggestionColumnCollection GetGroupBySorted()
        {
            SuggestionColumnCollection sorted = new SuggestionColumnCollection();
            foreach (SuggestionColumn item in this)
            {
                if (item.GroupBy)
                {
                    sorted.Add(item);
                }
            }
            foreach (SuggestionColumn item in this)
            {
                if (!item.GroupBy)
                {
                    sorted.Add(item);
                }
            }
            return sorted;
        }

        /// <summary>
        /// True only when every column is aggregated and none is grouped. One grouped or plain
        /// column makes it false, and an empty collection gives true.
        /// </summary>
        public bool CreateReportFooterOnly // most dashboards are report footer only
        {
            get
            {
                foreach (SuggestionColumn c in this)
                {
                    if (c.GroupBy || c.AggregateType == CellAggFunction.AggMethod.None)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    public class ChartCellIds
    {
        /// <summary>
        /// Each id starts at -1 until a caller assigns a cell.
        /// </summary>
        public int ValueCellId = -1;
        public int LabelCellId = -1;
        public int SeriesCellId = -1;
    }
}
