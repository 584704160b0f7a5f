/*
 * Holds a report's list of action items, each carrying only an event id, and resolves those ids to
 * ActionEvent objects through the page's setup data. Items are built from data rows, from a
 * delimited string or by copying another collection. SaveData writes them back as child rows. The
 * PageInfo given to the constructor is reused for lookups and is handed to each item the
 * collection creates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using QuaneVo.Api.Common;
using QuaneVo.Api.Programmability;
using System.Linq;

namespace QuaneVo.Api.Reports
{
    public class ReportActionItemCollection : List<ReportActionItem>
    {
        private const string C_EVENT_ID = "event_id";
        private PageInfo pageInfo;

        public ReportActionItemCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Each row needs an event_id value that converts to an int; Convert.ToInt32 throws on
        /// DBNull.
        /// </summary>
        public ReportActionItemCollection(PageInfo pageInfo, System.Data.DataRow[] actionDrs)
        {
            this.pageInfo = pageInfo;
            foreach (DataRow actionRow in actionDrs)
            {
                this.Add(new ReportActionItem(pageInfo, Convert.ToInt32(actionRow[C_EVENT_ID])));
            }
        }

        /// <summary>
        /// Each new row is added to actionDt before its columns are set, then linked to parentDr;
        /// SetParentRow needs a relation between the two tables.
        /// </summary>
        public void SaveData(DataRow parentDr, DataTable actionDt)
        {
            foreach (ReportActionItem action in this)
            {
                DataRow dr = actionDt.NewRow();
                actionDt.Rows.Add(dr);
                dr[C_EVENT_ID] = action.EventId;
                dr.SetParentRow(parentDr);
            }
        }

        /// <summary>
        /// Appends to the current items rather than replacing them, and gives each copy this
        /// collection's pageInfo.
        /// </summary>
        public void CloneActions(ReportActionItemCollection actionItems)
        {
            foreach (ReportActionItem actionItem in actionItems)
            {
                Add(new ReportActionItem(pageInfo, actionItem.EventId));
            }
        }

        /// <summary>
        /// Ids joined by "|~|": ids 4 and 9 give "4|~|9", and an empty collection gives "".
        /// </summary>
        public string DelimitedString 
        {
            get
            {
                StringBuilder s = new StringBuilder("");
                foreach (ReportActionItem item in this)
                {
                    if (s.Length > 0)
                        s.Append("|~|");
                    s.Append(item.EventId);                    
                }
                return s.ToString();            
            }
            set
            {
                // Clearing first means blank or whitespace input leaves the collection empty;
                // every piece after splitting must parse as an int or Convert throws.
                Clear();
                if (string.IsNullOrWhiteSpace(value))
                    return;
                foreach (string actionEventId in Utilities.SplitString(value, "|~|"))
                    Add(new ReportActionItem(this.pageInfo, Convert.ToInt32(actionEventId)));
            }
        }

        public bool HasClickAction
        {
            get { return GetActionEventByUserAction(UserActionType.Click) != null; }
        }

        /// <summary>
        /// Walks the items in list order and returns the first event whose UserAction matches. Ids
        /// not found in SetupData.ActionEvents are skipped, and null is returned when nothing
        /// matches.
        /// </summary>
        public ActionEvent GetActionEventByUserAction(UserActionType userAction)
        {
            foreach (ReportActionItem actionItem in this)
            {
                ActionEvent actionEvent = pageInfo.SetupData.ActionEvents.GetItem(actionItem.EventId);
                if (actionEvent != null && actionEvent.UserAction == userAction)
                {
                    return actionEvent;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when no event has the given user action.
        /// </summary>
        public Programmability.JavascriptActionData GetInitialJavascriptDataByUserAction(UserActionType userAction)
        {
            var ae = GetActionEventByUserAction(userAction);
            if (ae != null)
                return ae.GetInitialJavascriptData();
            else
                return null;
        }
    }

    public class ReportActionItem
    {
        PageInfo pageInfo;

        public int EventId { get; set; }

        public ReportActionItem(PageInfo pageInfo, int eventId)
        {
            this.pageInfo = pageInfo;
            EventId = eventId;
        }
    }
}
