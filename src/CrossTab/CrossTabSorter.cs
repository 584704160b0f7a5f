/*
 * Orders header nodes for a cross tab. GetSorter picks a comparer by sort method and returns null
 * for any other method. Each comparer multiplies its result by direction, which is +1 for
 * ascending and -1 otherwise. Two comparers order by the node's own Value, as text or as numbers.
 * The third orders by the node's total, taken from CrossTabData.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
    #region Headers
    internal abstract class CrossTabSorter : Comparer<CrossTabDataHeaderNode>
    {
        protected int direction;

        public static CrossTabSorter GetSorter(ReportCrossTabHeader.CrossTabSortMethod sortMethod, wrSortDirection sortDirection, bool isRow, CrossTabData crossTabData)
        {
            switch (sortMethod)
            {
                case ReportCrossTabHeader.CrossTabSortMethod.HeaderStringValue:
                    return new CrossTabSortHeaderStringValue(sortDirection);

                case ReportCrossTabHeader.CrossTabSortMethod.HeaderNumberValue:
                    return new CrossTabSortHeaderNumberValue(sortDirection);

                case ReportCrossTabHeader.CrossTabSortMethod.TabularTotal:
                    return new CrossTabSortTabularGrandTotal(sortDirection, crossTabData, isRow);

                default:
                    return null;
            }
        }

        protected CrossTabSorter(wrSortDirection sortDirection)
        {
            direction = sortDirection == wrSortDirection.Ascending ? 1 : -1;
        }
    }

    internal class CrossTabSortHeaderStringValue : CrossTabSorter
    {
        public CrossTabSortHeaderStringValue(wrSortDirection sortDirection)
            :base(sortDirection)
        {
        }

        public override int Compare(CrossTabDataHeaderNode node1, CrossTabDataHeaderNode node2)
        {
            return direction * string.Compare(node1.Value, node2.Value);
        }
    }

    internal class CrossTabSortHeaderNumberValue : CrossTabSorter
    {
        public CrossTabSortHeaderNumberValue(wrSortDirection sortDirection)
            : base(sortDirection)
        {
        }

        public override int Compare(CrossTabDataHeaderNode node1, CrossTabDataHeaderNode node2)
        {
            int compare;
            double value1;
            double value2;

            // If either value fails to parse, the pair falls back to text. "10" vs "9" compares as
            // 10 > 9, but "10" vs "abc" compares as strings. The second parse is skipped once the
            // first fails. Both the parse and the string compare use the current culture.
            if (!double.TryParse(node1.Value, out value1) || !double.TryParse(node2.Value, out value2))
            {
                compare = string.Compare(node1.Value, node2.Value);
            }
            else
            {
                compare = value1.CompareTo(value2);
            }

            return direction * compare;
        }
    }
    #endregion

    #region Data
    internal class CrossTabSortTabularGrandTotal : CrossTabSorter
    {
        private CrossTabData crossTabData;
        private bool isRow;

        public CrossTabSortTabularGrandTotal(wrSortDirection sortDirection, CrossTabData crossTabData, bool isRow)
            :base(sortDirection)
        {
            this.crossTabData = crossTabData;
            this.isRow = isRow;
        }

        /// <summary>
        /// A row's total is its cell against RootColumn, and a column's total is its cell against
        /// RootRow. That cell holds every record that reached the node, across the whole other
        /// axis.
        /// </summary>
        public override int Compare(CrossTabDataHeaderNode node1, CrossTabDataHeaderNode node2)
        {
            int compare;
            CrossTabDataDataNode dataNode1;
            CrossTabDataDataNode dataNode2;

            if (isRow)
            {
                dataNode1 = crossTabData.GetDataNode(node1, crossTabData.RootColumn);
                dataNode2 = crossTabData.GetDataNode(node2, crossTabData.RootColumn);
            }
            else
            {
                dataNode1 = crossTabData.GetDataNode(crossTabData.RootRow, node1);
                dataNode2 = crossTabData.GetDataNode(crossTabData.RootRow, node2);
            }

            // A null node means no record reached that pair, so the nodes fall back to comparing
            // their header text.
            if (dataNode1 == null || dataNode2 == null)
            {
                compare = string.Compare(node1.Value, node2.Value);
            }
            else
            {
                string[] values1 = dataNode1.Values;
                string[] values2 = dataNode2.Values;

                if (values1.Length == 0 || values2.Length == 0)
                {
                    compare = string.Compare(node1.Value, node2.Value);
                }
                else
                {
                    double value1;
                    double value2;

                    // Only the first tabulation's value counts. For example, descending with
                    // totals "30" and "12" gives compare 1, times -1, so the node with 30 comes
                    // first.
                    if (!double.TryParse(values1[0], out value1) || !double.TryParse(values2[0], out value2))
                    {
                        compare = string.Compare(node1.Value, node2.Value);
                    }
                    else
                    {
                        compare = value1.CompareTo(value2);
                    }
                }
            }

            return direction * compare;
        }
    }
    #endregion
}
