/*
 * Forms a header tree for one cross-tab axis, where each node's children are keyed by the string
 * value of the next header level. Process adds the node to the caller's path list and asks the
 * child header definition for the current record's value. It turns that value into a key, finds or
 * creates the child for the key, and recurses, so repeated values share one branch. A node with no
 * child header definition is a leaf and ends the path. Conditional-formula tokens are gathered per
 * node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
    internal class CrossTabDataHeaderNode
    {
        private string value;
        private Dictionary<string, CrossTabDataHeaderNode> children = new Dictionary<string, CrossTabDataHeaderNode>();
        private HashSet<ValueTuple<string, string>> conditionalFormulaTokens = new HashSet<ValueTuple<string, string>>();
        private bool hasTotal;
        private CrossTabProcessHeaderDefinition childHeaderDef;

        public CrossTabDataHeaderNode()
        {
            childHeaderDef = new CrossTabNullHeaderDef();
        }
        /// <summary>
        /// Builds a numbered leaf with no child header definition, so Process stops here.
        /// CrossTabListData uses these nodes as slots "0", "1" and so on.
        /// </summary>
        public CrossTabDataHeaderNode(int value)
        {
            this.value = value.ToString();
        }

        public CrossTabDataHeaderNode(string value, CrossTabProcessHeaderDefinition childHeaderDef, bool hasTotal)
        {
            this.value = value;
            this.childHeaderDef = childHeaderDef;
            this.hasTotal = hasTotal;
        }

        public string Value
        {
            get { return value; }
        }

        public bool HasTotal
        {
            get { return hasTotal; }
        }

        public List<CrossTabDataHeaderNode> Children
        {
            // Returns a new list on every call, so changes to it leave the node untouched.
            // ChildrenDictionary is different: CrossTabListData fills it directly.
            get { return children.Values.ToList(); }
        }

        public Dictionary<string, CrossTabDataHeaderNode> ChildrenDictionary
        {
            get { return children; }
        }

        public CrossTabProcessHeaderDefinition ChildrenHeaderDef
        {
            get { return childHeaderDef; }
        }

        public ValueTuple<string, string>[] ConditionalFormulaTokens
        {
            get
            {
                var tuples = new ValueTuple<string, string>[conditionalFormulaTokens.Count];
                var i = 0;

                foreach (var tuple in conditionalFormulaTokens)
                {
                    tuples[i] = new ValueTuple<string, string>(tuple.Item1, tuple.Item2);
                    i++;
                }

                return tuples;
            }
        }

        public void Process(ICellVariableValueProvider cellVariableDataProvider, List<CrossTabDataHeaderNode> nodes)
        {
            nodes.Add(this);

            if (childHeaderDef == null)
            {
                return;
            }

            var childHeaderDefValue = childHeaderDef.GetValue(cellVariableDataProvider);
            string hvString = "";

            // A null value becomes the empty key, since the Dictionary lookup below cannot take a
            // null key.
            if (childHeaderDefValue == null)
            {
                hvString = "";
            }
            else if (childHeaderDefValue.GetType() == typeof (UdfLoadImageData))
            {
                hvString = "Error - Images are unsupported in CrossTab reports.";
            }
            else if (childHeaderDefValue.GetType() == typeof (UdfLoadVideoData))
            {
                hvString = "Error - Videos are unsupported in CrossTab reports.";
            }
            else if (childHeaderDefValue.GetType() == typeof(UdfHyperlinkData))
            {
                hvString = "Error - Hyperlinks are unsupported in CrossTab reports.";
            }
            else if (childHeaderDefValue.GetType() == typeof(UdfExcelFormula))
            {
                hvString = "Error - Excel Formulas are unsupported in CrossTab reports.";
            }
            else
            {
                hvString = childHeaderDefValue.ToString();
            }

            CrossTabDataHeaderNode childHeaderNode;
            // Equal keys reach the same child, so an int 2 and a string "2" share one node.
            if (!children.TryGetValue(hvString, out childHeaderNode))
            {
                childHeaderNode = childHeaderDef.NewChildDataHeaderNode(hvString);
                children.Add(hvString, childHeaderNode);
            }

            // The recursion adds one node per level, so the path ends up as this node followed by
            // one node for each level reached below it.
            childHeaderNode.Process(cellVariableDataProvider, nodes);
        }

        public void StoreConditionalFormulaTokens(ReportCellConditionalCollection conditionals, ICellVariableValueProvider cellVariableDataProvider)
        {
            foreach (CellConditional conditional in conditionals)
            {
                foreach (var tokenizedvalue in conditional.GetTokensAndValues(cellVariableDataProvider))
                {
                    conditionalFormulaTokens.Add(tokenizedvalue);
                }
            }
        }
    }
}
