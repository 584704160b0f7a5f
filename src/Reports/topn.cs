using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    #region ReportTopNFilterCollection class

    /// <summary>
    /// The report's top/bottom-N filters, loaded from and saved to the "topn" and "foreachgroups"
    /// tables of the report schema dataset.
    /// </summary>
    public class ReportTopNFilterCollection : List<TopNItem>
    {
        private PageInfo pageInfo;

        #region Constructors

        /// <summary>Creates an empty filter collection</summary>
        public ReportTopNFilterCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }
        #endregion

        #region LoadData method

        /// <summary> Loads the topn data from the dataset passed in</summary>
        /// <param name="ds">The dataset to load from</param>
        public void LoadData(DataSet ds)
        {
            // return empty handed if no data
            if (ds == null) { return; }
            // clear any current filters and reload from the dataset
            Clear();

            DataTable topnTable = ds.Tables["topn"];
            if (topnTable != null)
            {
                // Checked before any row is read, so the "direction" column can be read below.
                Utilities.VerifyColumnName(topnTable, "direction");

                // loop through the dataTable of filters and create a new filter item from each row
                foreach (DataRow givenRow in topnTable.Rows)
                {
                    TopNItem item = new TopNItem(pageInfo);
                    // Any action value other than "top" is read as bottom.
                    item.Action = (givenRow["action"].ToString() == TopNAction.top.ToString()) ? TopNAction.top : TopNAction.bottom;
                    item.UseTopNItem = bool.Parse(givenRow["use_topn_item"].ToString());

                    // Old topn did not have a direction so need to set it based on bottom/top 
                    // and the sort order of the report 
                    // new topn always has a direction
                    if (string.IsNullOrEmpty(givenRow["direction"].ToString()))
                    {
                        // Rows without a direction get desc for top and asc for bottom.
                        item.Direction = item.Action == TopNAction.top ? TopNDirection.desc : TopNDirection.asc;
                    }
                    else
                    {
                        // Parsed ignoring case; an unknown name throws.
                        item.Direction = (TopNDirection) Enum.Parse(typeof (TopNDirection), givenRow["direction"].ToString(), true);
                    }

                    item.CellId = int.Parse(givenRow["cellId"].ToString());
                    item.Number = int.Parse(givenRow["num_items"].ToString());

                    // Needs a dataset relation named "topn_foreachgroups" linking each topn row to
                    // its group rows.
                    DataRow[] foreachrows = givenRow.GetChildRows("topn_foreachgroups");
                    foreach (DataRow forEachRow in foreachrows)
                    {
                        item.ForEachGroup.Add(forEachRow["foreach"].ToString());
                    }

                    Add(item);
                }
            }
        }
        #endregion

        #region Validate method

        /// <summary>Makes sure the foreach groups still exist, it not then remove them from the list.</summary>
        /// <param name="removeStaleData"> if true, data will be removed, otherwise a validation 
        /// exception will be thrown</param>
        public void Validate(bool removeStaleData)
        {
            // Iterates over a snapshot copy, so Remove can run on the list during the loop.
            TopNItem[] itemsThatHaveBeenRemoved = ToArray();
            foreach (TopNItem givenTopNItem in itemsThatHaveBeenRemoved)
            {
                foreach (string varName in givenTopNItem.ForEachGroup)
                {
                    if (pageInfo.Report.Entities.EntityColumns.GetColumn(varName) == null)
                    {
                        pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.FilterDataFieldNotFound, varName));
                        // An item with several missing groups adds one error per missing group;
                        // the removes after the first find nothing.
                        Remove(givenTopNItem);
                    }
                }
            }
        }
        #endregion

        #region SaveData method

        /// <summary>Save Data to dataset</summary>
        /// <param name="ds">ds to save data into</param>
        public void SaveData(DataSet ds)
        {
            DataTable TopNTable = ds.Tables["topn"];
            DataTable forEachTable = ds.Tables["foreachgroups"];

            Utilities.VerifyColumnName(TopNTable, "direction");
            
            // insert a row for each topn instance
            foreach (TopNItem givenTopNItem in this)
            {
                DataRow givenTopNRow = TopNTable.NewRow();
                givenTopNRow["action"] = givenTopNItem.Action;
                givenTopNRow["cellId"] = givenTopNItem.CellId;
                givenTopNRow["num_items"] = givenTopNItem.Number;
                givenTopNRow["direction"] = givenTopNItem.Direction; 
                givenTopNRow["use_topn_item"] = givenTopNItem.UseTopNItem;
                TopNTable.Rows.Add(givenTopNRow);
                
                // insert a forEach group row for each variable in the item's variable collection
                foreach (string givenVariable in givenTopNItem.ForEachGroup)
                {
                    DataRow givenForEachRow = forEachTable.NewRow();
                    forEachTable.Rows.Add(givenForEachRow);

                    givenForEachRow["foreach"] = givenVariable;
                    // Linking to the parent row is what lets LoadData read these back through
                    // GetChildRows.
                    givenForEachRow.SetParentRow(givenTopNRow);
                }
            }
        }
        #endregion

        #region GetData method

        /// <summary>Gets a dataset of all of the data in the collection</summary>
        /// <returns>Dataset of data</returns>
        public DataSet GetData()
        {
            // Starts from a fresh report schema, so the dataset holds only this collection's rows.
            DataSet ds = Report.GetReportSchema();
            SaveData(ds);

            return ds;
        }
        #endregion

        #region ExecuteValidate method
        /// <summary>Sanity check for use when publishing a saved report to show.  Makes 
        /// sure the corresponding identity objects are present in the business object collections.  Otherwise
        /// it removes the filter or folder.</summary>
        public void ExecuteValidate()
        {
            for (int i = 0; i < Count; i++)
            {
                TopNItem givenResult = this[i];
                if (pageInfo.Report.Cells.GetCellById(givenResult.CellId) == null)
                {
                    // i-- cancels the loop's increment, so the element that shifts into slot i is
                    // still checked.
                    RemoveAt(i--);
                }
            }
        }
        #endregion

        #region RemoveAllAfter method
        /// <summary>Removes all the contenst of the collection after the given index</summary>
        /// <param name="index">Index to start removing items</param>
        public void RemoveAllAfter(int index)
        {
            // Keeps the item at index itself; a negative index clears everything.
            index++;
            if (index < Count)
            {
                RemoveRange(index, Count - index);
            }
        }
        #endregion

        #region RemoveAllBefore method
        /// <summary>Removes all the contenst of the collection before the given index</summary>
        /// <param name="index">Index to start removing items</param>
        public void RemoveAllBefore(int index)
        {
            // Removes items 0 to index-1, so the item at index becomes the first.
            if (index > 0)
            {
                RemoveRange(0, index);
            }
        }
        #endregion

        #region ToString method
        /// <summary>Returns an empty string</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            return sb.ToString();
        }
        #endregion
    }
    #endregion

    #region TopNItem class
    /// <summary>Holds data about a top/topn instance: the group to topn it, the number
    /// of items to use in topn and whether top/bottom</summary>
    public class TopNItem
    {
        private TopNAction action;
        private bool useTopNItem;
        private int cellId;
        private TopNDirection direction;
        private int number;
        private List<string> forEachGroup;
        private PageInfo pageInfo;


        #region Constructors

        /// <summary>Class constructor with all info</summary>
        /// <param name="action">Top or bottom NUmber information</param>
        /// <param name="cellId"> reference cell</param>
        /// <param name="direction">asc or desc</param>
        /// <param name="number">Number of rows to display</param>
        /// <param name="forEachGroup">Database datafields to group on.</param>
        public TopNItem(PageInfo pageinfo, TopNAction action, int cellId, TopNDirection direction, int number, List<string> forEachGroup, bool useTopNItem)
        {
            pageInfo = pageinfo;
            this.action = action;
            this.cellId = cellId;
            this.direction = direction;
            this.number = number;
            this.forEachGroup = new List<string>();
            this.forEachGroup.AddRange(forEachGroup);
            this.useTopNItem = useTopNItem;
        }

        /// <summary>Creates a default TopNItem</summary>
        public TopNItem(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
            // -1 for cellId and number means not set yet.
            this.cellId = -1;
            this.number = -1;
            this.forEachGroup = new List<string>();
            this.action = TopNAction.top;
            this.direction = TopNDirection.desc;
            this.useTopNItem = false;
        }

        /// <summary>
        /// Leaves forEachGroup null.
        /// </summary>
        public TopNItem()
        {
        }
        #endregion

        /// <summary> Gets/Sets UseTopNItem action</summary>
        public bool UseTopNItem
        {
            get { return useTopNItem; }
            set { useTopNItem = value; }
        }

        /// <summary> Gets/Sets the top or bottom action</summary>
        public TopNAction Action
        {
            get { return action; }
            set { action = value; }
        }

        /// <summary> Gets/Sets the cellid reference</summary>
        public int CellId
        {
            get { return cellId; }
            set { cellId = value; }
        }

        /// <summary> Gets/Sets the topn direction</summary>
        public TopNDirection Direction
        {
            get { return direction; }
            set { direction = value; }
        }

        /// <summary> Gets/Sets the number of items to include</summary>
        public int Number
        {
            get { return number; }
            set { number = value; }
        }

        /// <summary> Gets/Sets the list of variableNames that define a break.</summary>
        public List<string> ForEachGroup
        {
            get { return forEachGroup; }
            set { forEachGroup = value; }
        }
    }
    #endregion
}
