/*
 * Holds the server events a report refers to by id, and runs them. LoadData and SaveData move each
 * event's type and id through the serverevent table. GetItems resolves the ids against the setup
 * data's server events and appends every global event of the same type, and Execute runs them all
 * and returns the first non-null result. IsEventDefined and Execute report nothing when the
 * IsAdmin setting is true.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Reports
{
	[Serializable()]
	public class ReportServerEventCollection : List<ReportServerEvent>
	{
		private PageInfo pageInfo;
		public ReportServerEventCollection(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		#region Public Methods...
		public void LoadData(DataSet ds)
		{
			//load the data into an empty colleciton
			if(ds == null)
				return;
			this.Clear();
			DataTable dtTransforms = ds.Tables["serverevent"];
			if(dtTransforms != null)
			{
				foreach(DataRow dr in dtTransforms.Rows)
				{
					ReportServerEvent s = new ReportServerEvent(pageInfo);
					// Event type names are matched case-insensitively; an unknown name makes
					// Enum.Parse throw.
					s.EventType = (ServerEventType)Enum.Parse(typeof(ServerEventType), dr["event_type"].ToString(), true);
					s.EventId = Convert.ToInt32(dr["event_id"]);
					this.Add(s);
				}
			}
		}
		public void Validate(bool removeStaleData)
		{
		}
		public void SaveData(DataSet ds)
		{
			DataTable dtTransforms = ds.Tables["serverevent"];
			foreach(ReportServerEvent s in this)
			{
				DataRow dr = dtTransforms.NewRow();
				dr["event_type"] = s.EventType;
				dr["event_id"] = s.EventId;
				dtTransforms.Rows.Add(dr);
			}
		}
		public bool IsEventDefined(ServerEventType eventType)
		{
			// The IsAdmin setting switches events off, so no event counts as defined.
			if((bool?)Settings.GetValue("IsAdmin") == true)
				return false;
			return (GetItems(eventType).Count > 0);
		}
        public List<ServerEvent> GetItems(ServerEventType eventType)
		{
			List<ServerEvent> events = new List<ServerEvent>();
			
			//get temporary report events - those events which are defined within the report xml
			foreach(ReportServerEvent rse in this)
			{
				if(rse.EventType == eventType)
				{
					// A report event whose id is not in the setup data throws instead of being
					// skipped.
					ServerEvent e = pageInfo.SetupData.ServerEvents.GetItem(rse.EventId);
					if(e == null)
						throw new Exception("Report Event Id " + rse.EventId.ToString() + " for event type " + rse.EventType.ToString() + " does not exist");
					events.Add(e);
				}
			}

			//get global report events - for dashboards most importantly
			foreach(ServerEvent e in pageInfo.SetupData.ServerEvents)
			{
				if(e.EventType == eventType)
					events.Add(e);
			}
			return events;
		}
        public object Execute(ServerEventType eventType, object defaultReturnVal,
            params object[] param)
		{
			if((bool?)Settings.GetValue("IsAdmin") == true)
				return defaultReturnVal;		

			List<ServerEvent> events = GetItems(eventType);
			if(events.Count == 0)
				return defaultReturnVal;

			List<object> results = new List<object>();
			// Every event is run, even after one returns a value; the first non-null result in
			// GetItems order wins, with report events ahead of global ones.
			foreach(ServerEvent e in events)
				results.Add(e.Execute(param));

			foreach(object o in results)
			{
				if(o != null)
					return o;
			}
			return defaultReturnVal;
		}

		#endregion
	}

    public class ReportServerEvent
    {
        private PageInfo pageInfo;
        private ServerEventType eventType;
        /// <summary>
        /// Starts at -1 until set or loaded.
        /// </summary>
        private int eventId = -1;

        public ReportServerEvent(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        public ServerEventType EventType
        {
            get { return eventType; }
            set { eventType = value; }
        }

        public int EventId
        {
            get { return eventId; }
            set { eventId = value; }
        }
    }
}
