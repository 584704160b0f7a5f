using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Export
{
    /// <summary>
    /// Builds the tree of the report's groups from an execution: each group header opens a branch
    /// under the group that holds it, and each detail section adds a leaf with its data row. With a
    /// top-N item, the groups (or rows) of the level holding the item's cell are ranked by that
    /// cell's value, within each group named by the item's for-each fields, and only the data rows
    /// of the first Number of each ranking are returned.
    /// </summary>
    public class GroupTreeExporter : IExporter
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// One node of the group tree.
        /// </summary>
        public class GroupTreeNode
        {
            public string Name;
            public string Value;
            public GroupTreeNodeStatus Status;
            public int RowIndex = -1;
            public string TopNValue;
            public List<GroupTreeNode> Children = new List<GroupTreeNode>();

            [Newtonsoft.Json.JsonIgnore]
            public Section Section;
            [Newtonsoft.Json.JsonIgnore]
            public GroupTreeNode Parent;
        }

        protected PageInfo pageInfo;
        private GroupTreeNode root;
        private List<GroupTreeNode> openGroups = new List<GroupTreeNode>();
        private TopNItem topNItem;

        public GroupTreeExporter(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Runs the execution through the tree and returns the indexes of the data rows to keep, in
        /// report order: all of them, or those the top-N item selects.
        /// </summary>
        public List<int> Export(ReportExecutionData executionData, string dataFn, ExecuteFilters executeFilters, ExecuteSorts executeSorts, TopNItem topNItem)
        {
            this.topNItem = topNItem;
            root = new GroupTreeNode() { Name = pageInfo.Report.Name, Status = GroupTreeNodeStatus.RootNode };
            openGroups.Clear();

            logger.Debug("GroupTree Start");
            executionData.WriteReport(this);
            logger.Debug("GroupTree Complete");

            HashSet<GroupTreeNode> dropped = new HashSet<GroupTreeNode>();
            if (topNItem != null)
            {
                foreach (List<GroupTreeNode> ranking in GetRankings())
                {
                    dropped.UnionWith(ranking.Skip(topNItem.Number));
                }
            }

            List<int> rowList = new List<int>();
            CollectRows(root, rowList, dropped);
            return rowList;
        }

        /// <summary>
        /// Returns the tree as JSON.
        /// </summary>
        public string PrintTreeJson()
        {
            return Json.Serialize(root, false, Json.Encoding.None);
        }

        public void Process(ExecuteCellCollection cells)
        {
        }

        public void Process(ExecuteCellCollection cells, Section section)
        {
            switch (section.Type)
            {
                case Section.SectionType.GroupHeader:
                    // A header closes the open groups at its own level and below.
                    int level = openGroups.FindIndex(g => g.Section.SectionIdx >= section.SectionIdx);
                    if (level >= 0)
                    {
                        openGroups.RemoveRange(level, openGroups.Count - level);
                    }
                    GroupTreeNode group = AddNode(section, GroupTreeNodeStatus.BranchNode, GetText(cells));
                    openGroups.Add(group);
                    SetTopNValue(group, cells);
                    break;
                case Section.SectionType.GroupFooter:
                    int idx = openGroups.FindLastIndex(g => g.Section.GroupBreakName == section.GroupBreakName);
                    if (idx < 0)
                    {
                        // A footer with no header of its group open is kept, marked.
                        AddNode(section, GroupTreeNodeStatus.Error, GetText(cells));
                        break;
                    }
                    SetTopNValue(openGroups[idx], cells);
                    openGroups.RemoveRange(idx, openGroups.Count - idx);
                    break;
                case Section.SectionType.Detail:
                    GroupTreeNode leaf = AddNode(section, GroupTreeNodeStatus.LeafNode, GetText(cells));
                    leaf.RowIndex = section.DataTableRowIndex;
                    SetTopNValue(leaf, cells);
                    break;
            }
        }

        private GroupTreeNode AddNode(Section section, GroupTreeNodeStatus status, string value)
        {
            GroupTreeNode parent = openGroups.Count > 0 ? openGroups[openGroups.Count - 1] : root;
            GroupTreeNode node = new GroupTreeNode() { Name = section.GroupBreakName, Value = value, Status = status, Section = section, Parent = parent };
            parent.Children.Add(node);
            return node;
        }

        private static string GetText(ExecuteCellCollection cells)
        {
            List<string> texts = new List<string>();
            for (int i = 0; i < cells.RowCnt; i++)
            {
                for (int j = 0; j < cells.ColCnt; j++)
                {
                    string text = cells.GetCell(i, j).Text;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        texts.Add(text.Trim());
                    }
                }
            }
            return string.Join(" ", texts);
        }

        private void SetTopNValue(GroupTreeNode node, ExecuteCellCollection cells)
        {
            if (topNItem == null)
                return;

            for (int i = 0; i < cells.RowCnt; i++)
            {
                for (int j = 0; j < cells.ColCnt; j++)
                {
                    Cell cell = cells.GetCell(i, j);
                    if (cell.Id == topNItem.CellId)
                    {
                        node.TopNValue = cell.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the rows under node, leaving out the nodes the top-N ranking drops.
        /// </summary>
        private void CollectRows(GroupTreeNode node, List<int> rowList, HashSet<GroupTreeNode> dropped)
        {
            foreach (GroupTreeNode child in node.Children)
            {
                if (dropped.Contains(child))
                    continue;
                if (child.Status == GroupTreeNodeStatus.LeafNode)
                    rowList.Add(child.RowIndex);
                else
                    CollectRows(child, rowList, dropped);
            }
        }

        /// <summary>
        /// The nodes holding the top-N cell value, split by their nearest group broken on one of the
        /// for-each fields (all together when there is none), each list in ranking order.
        /// </summary>
        private List<List<GroupTreeNode>> GetRankings()
        {
            List<GroupTreeNode> ranked = new List<GroupTreeNode>();
            AddRanked(root, ranked);

            List<List<GroupTreeNode>> rankings = new List<List<GroupTreeNode>>();
            foreach (var partition in ranked.GroupBy(n => GetForEachGroup(n)))
            {
                List<GroupTreeNode> ranking = partition.ToList();
                ranking.Sort(CompareTopNValues);
                if (topNItem.Direction == TopNDirection.desc)
                {
                    ranking.Reverse();
                }
                rankings.Add(ranking);
            }
            return rankings;
        }

        private void AddRanked(GroupTreeNode node, List<GroupTreeNode> ranked)
        {
            foreach (GroupTreeNode child in node.Children)
            {
                if (child.TopNValue != null)
                    ranked.Add(child);
                else
                    AddRanked(child, ranked);
            }
        }

        private GroupTreeNode GetForEachGroup(GroupTreeNode node)
        {
            for (GroupTreeNode parent = node.Parent; parent != root; parent = parent.Parent)
            {
                if (parent.Section.GroupBreakFields.Any(f => topNItem.ForEachGroup.Contains(f)))
                    return parent;
            }
            return root;
        }

        // Values that both read as numbers compare as numbers, others as text.
        private static int CompareTopNValues(GroupTreeNode a, GroupTreeNode b)
        {
            double da, db;
            if (double.TryParse(a.TopNValue, out da) && double.TryParse(b.TopNValue, out db))
                return da.CompareTo(db);
            return string.Compare(a.TopNValue, b.TopNValue, StringComparison.CurrentCulture);
        }
    }
}
