/*
 * Lays out, as a list, a cross tab that has definitions on one axis only. The axis with
 * definitions is primary and grows a header tree as usual. The other axis gets a bare root whose
 * children are numbered slots. Each record that reaches a primary node gets its own data node,
 * stored under the next free slot of that node rather than merged, and only when its first value
 * is not blank.
 */
using System.Collections.Generic;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
    internal class CrossTabListData : CrossTabData
    {
        private CrossTabDataHeaderNode primaryHeaderNode;
        private CrossTabDataHeaderNode secondaryHeaderNode;

        public CrossTabListData(ReportCrossTab crossTab, CrossTabProcessDefinition processDef)
            : base(crossTab, processDef)
        {
            if (processDef.ColumnDefinitions.Count > 0)
            {
                // Columns are primary here; the base left rootRow null because there are no row
                // definitions.
                rootRow = new CrossTabDataHeaderNode();
                primaryHeaderNode = rootColumn;
                secondaryHeaderNode = rootRow;
            }
            else
            {
                rootColumn = new CrossTabDataHeaderNode();
                primaryHeaderNode = rootRow;
                secondaryHeaderNode = rootColumn;
            }
        }

        public override void Process(ICellVariableValueProvider cellVariableDataProvider)
        {
            var primaryNodes = new List<CrossTabDataHeaderNode>();

            primaryHeaderNode.Process(cellVariableDataProvider, primaryNodes);

            processDef.DataDefinition.SetTabulationSwitch(cellVariableDataProvider);

            foreach (var primaryNode in primaryNodes)
            {
                // The primary root is skipped, so no entry is kept across all records.
                if (primaryNode != primaryHeaderNode)
                {
                    var primaryDict = GetHeaderDictionary(primaryNode, true);
                    var datanode = processDef.DataDefinition.NewDataDataNode();

                    datanode.Process(processDef.DataDefinition, cellVariableDataProvider);

                    if (datanode.Values.Length > 0 && !string.IsNullOrWhiteSpace(datanode.Values[0]))
                    {
                        CrossTabDataHeaderNode secondaryNode;

                        // The slot is the count of entries already under this primary node. With 2
                        // entries and 5 slots, slot "2" is reused; with 2 entries and 2 slots,
                        // slot "2" is created. Slots are therefore shared across primary nodes.
                        if (primaryDict.Count < secondaryHeaderNode.ChildrenDictionary.Count)
                        {
                            secondaryNode = secondaryHeaderNode.ChildrenDictionary[primaryDict.Count.ToString()];
                        }
                        else
                        {
                            secondaryNode = new CrossTabDataHeaderNode(secondaryHeaderNode.ChildrenDictionary.Count);
                            secondaryHeaderNode.ChildrenDictionary.Add(secondaryNode.Value, secondaryNode);
                        }

                        primaryDict.Add(secondaryNode, datanode);
                    }
                }
            }
        }

        public override CrossTabDataDataNode GetDataNode(CrossTabDataHeaderNode rowNode,
            CrossTabDataHeaderNode columnNode)
        {
            // Swaps the arguments so tabulations is always keyed by the primary node first,
            // whichever axis that is.
            if (primaryHeaderNode == rootRow)
            {
                return base.GetDataNode(rowNode, columnNode);
            }

            return base.GetDataNode(columnNode, rowNode);
        }
    }
}
