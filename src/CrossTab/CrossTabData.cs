/*
 * Accumulates cross-tab cells from a stream of records, keyed first by a row header node and then
 * by a column header node. CreateCrossTabData builds this full grid only when both axes have
 * definitions, and builds CrossTabListData otherwise. Process is called once per record. It
 * extends the row and column header trees with the record's values and collects each path from
 * root to leaf. It then tabulates the record into the data node of every row/column pair on those
 * paths. Ancestor pairs therefore hold subtotals, and (rootRow, rootColumn) holds the grand total.
 * GetDataNode reads cells back without creating them.
 */
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
    internal class CrossTabData
    {
        public static CrossTabData CreateCrossTabData(ReportCrossTab crossTab, CrossTabProcessDefinition processDef)
        {
            if (processDef.ColumnDefinitions.Count > 0 && processDef.RowDefinitions.Count > 0)
            {
                return new CrossTabData(crossTab, processDef);
            }

            return new CrossTabListData(crossTab, processDef);
        }

        private ReportCrossTab crossTab;
        protected CrossTabProcessDefinition processDef;
        protected CrossTabDataHeaderNode rootColumn;
        protected CrossTabDataHeaderNode rootRow;
        /// <summary>
        /// The outer key is the row-level node (the first argument of GetDataNode) and the inner
        /// key is the column-level node. CrossTabDataHeaderNode defines no equality of its own, so
        /// nodes match by reference, not by Value.
        /// </summary>
        protected Dictionary<CrossTabDataHeaderNode, Dictionary<CrossTabDataHeaderNode, CrossTabDataDataNode>> tabulations;

        public CrossTabData(ReportCrossTab crossTab, CrossTabProcessDefinition processDef)
        {
            this.crossTab = crossTab;
            this.processDef = processDef;

            // The root carries no value, and its child header definition is the first row level.
            // hasTotal is false only when the last row definition's TotalPlacement is None.
            if (processDef.RowDefinitions.Count > 0)
            {
                var lastrow =
                    processDef.RowDefinitions.Last().Header.TotalPlacement
                    == ReportCrossTab.TotalPlacement.None;

                rootRow = new CrossTabDataHeaderNode(null, processDef.RowDefinitions[0], !lastrow);
            }

            if (processDef.ColumnDefinitions.Count > 0)
            {
                var lastcol =
                    processDef.ColumnDefinitions.Last().Header.TotalPlacement
                    == ReportCrossTab.TotalPlacement.None;

                rootColumn = new CrossTabDataHeaderNode(null, processDef.ColumnDefinitions[0], !lastcol);
            }

            tabulations = new Dictionary<CrossTabDataHeaderNode, Dictionary<CrossTabDataHeaderNode, CrossTabDataDataNode>>();
        }

        public ReportCrossTab CrossTab
        {
            get { return crossTab; }
        }

        public CrossTabDataHeaderNode RootColumn
        {
            get { return rootColumn; }
        }

        public CrossTabDataHeaderNode RootRow
        {
            get { return rootRow; }
        }

        public virtual void Process(ICellVariableValueProvider cellVariableDataProvider)
        {
            var rownodes = new List<CrossTabDataHeaderNode>();
            var colnodes = new List<CrossTabDataHeaderNode>();

            // Each path starts with the root and then adds one node per level the record descends,
            // e.g. [root, "A", "B"].
            rootRow.Process(cellVariableDataProvider, rownodes);
            rootColumn.Process(cellVariableDataProvider, colnodes);

            processDef.DataDefinition.SetTabulationSwitch(cellVariableDataProvider);

            // With paths [root, "A", "B"] and [root, "X", "Y"], one record updates 3 × 3 = 9 data
            // nodes. These include the grand total at (root, root) and subtotals such as ("A",
            // root).
            foreach (var rownode in rownodes)
            {
                foreach (var colnode in colnodes)
                {
                    var datanode = GetDataNode(rownode, colnode, true);

                    datanode.Process(processDef.DataDefinition, cellVariableDataProvider);

                    // The conditional tokens of every tabulation's source cell go into this same
                    // data node, whose set drops repeated pairs.
                    for (int i = 0; i < processDef.DataDefinition.NumberOfTabulations; i++)
                    {
                        datanode.StoreConditionalFormulaTokens(crossTab.Tabulations[i].SourceCell.Conditionals,
                            cellVariableDataProvider);
                    }
                }
            }

            // Index i + 1 skips the root, so row header i reads the node at depth i + 1. This
            // relies on every path having more than RowHeaders.Count entries.
            for (int i = 0; i < crossTab.RowHeaders.Count; i++)
            {
                rownodes[i + 1].StoreConditionalFormulaTokens(crossTab.RowHeaders[i].SourceCell.Conditionals, cellVariableDataProvider);
            }

            for (int i = 0; i < crossTab.ColumnHeaders.Count; i++)
            {
                colnodes[i + 1].StoreConditionalFormulaTokens(crossTab.ColumnHeaders[i].SourceCell.Conditionals, cellVariableDataProvider);
            }
        }

        /// <summary>
        /// A read-only lookup that returns null for a pair no record reached, instead of creating
        /// an empty cell.
        /// </summary>
        public virtual CrossTabDataDataNode GetDataNode(CrossTabDataHeaderNode rowNode, CrossTabDataHeaderNode columnNode)
        {
            return GetDataNode(rowNode, columnNode, false);
        }

        /// <summary>
        /// A two-step lookup through tabulations. With createIfNull true, any missing level is
        /// added, so the result is never null. With false, the first missing level returns null.
        /// </summary>
        protected CrossTabDataDataNode GetDataNode(CrossTabDataHeaderNode level1HdrNode, CrossTabDataHeaderNode level2HdrNode, bool createIfNull)
        {
            CrossTabDataDataNode data;
            var headerDict = GetHeaderDictionary(level1HdrNode, createIfNull);

            if (headerDict == null)
            {
                return null;
            }

            if (!headerDict.TryGetValue(level2HdrNode, out data))
            {
                if (!createIfNull)
                {
                    return null;
                }

                data = processDef.DataDefinition.NewDataDataNode();
                headerDict.Add(level2HdrNode, data);
            }

            return data;
        }

        protected Dictionary<CrossTabDataHeaderNode, CrossTabDataDataNode> GetHeaderDictionary(
            CrossTabDataHeaderNode level1HdrNode, bool createIfNull)
        {
            Dictionary<CrossTabDataHeaderNode, CrossTabDataDataNode> headerDict;

            if (!tabulations.TryGetValue(level1HdrNode, out headerDict))
            {
                if (!createIfNull)
                {
                    return null;
                }

                headerDict = new Dictionary<CrossTabDataHeaderNode, CrossTabDataDataNode>();
                tabulations.Add(level1HdrNode, headerDict);
            }

            return headerDict;
        }
    }
}
