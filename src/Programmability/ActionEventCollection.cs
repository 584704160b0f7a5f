/*
 * ActionEventCollection stores action events in a ConfigCollection, loading them from the
 * "actionevent" table and saving the items IterateLocal yields. It links to the parent config's
 * collection when one exists. Static collections hand out ids from 1000 upward, and others from 0.
 * Lookups go by id, name or event type, and Execute or ExecuteByName runs the matching event's
 * cached server code. AllowUpdate returns an event that may be edited, first copying a static
 * event into a new non-static one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Programmability
{
	public class ActionEventCollection : ConfigCollection<ActionEvent>
	{
		public ActionEventCollection() : base(true) { }

		public ActionEventCollection(PageInfo pageInfo) : this() { }

		public ActionEventCollection(PageInfo pageInfo, DataTable dt, bool isStatic = false) : this()
		{
			this.LoadData(pageInfo, dt, isStatic);
		}

		public void LoadData(PageInfo pageInfo, DataSet ds, bool isStatic = false)
		{
			if (ds != null)
			{
				this.LoadData(pageInfo, ds.Tables["actionevent"], isStatic);
			}
		}

		public void LoadData(PageInfo pageInfo, DataTable dt, bool isStatic = false)
		{
			// IsStatic is set before any rows are added because GetUniqueId, used when an id
			// clashes, picks its starting point from it.
			this.Clear();

			this.IsStatic = isStatic;

			// The null-conditional passes null when there is no parent config.
			this.SetParentCollection(pageInfo.SetupData.ParentConfig?.ActionEvents);

			if (dt != null)
			{
				foreach (DataRow dr in dt.Rows)
				{
					var newActionEvent = new ActionEvent(pageInfo, dr)
					{
						IsStatic = isStatic
					};

					try
					{
						// Add throws WrNonUniqueIdException on a repeated id; for admins the event
						// gets a fresh id and is added again, and for anyone else the exception is
						// rethrown.
						this.Add(newActionEvent);
					}
					catch (WrNonUniqueIdException)
					{
						if (pageInfo.SetupData.IsAdmin)
						{
							newActionEvent.Id = GetUniqueId();
							this.Add(newActionEvent);
						}
						else
						{
							throw;
						}
					}
				}
			}
		}

		public void Validate(bool removeStaleData)
		{

		}

		public void SaveData(DataSet ds)
		{
			DataTable dtActionEvent = ds.Tables["actionevent"];

			// Needs an "actionevent" table in ds; each row is added to it before the event fills
			// it.
			foreach (ActionEvent actionEvent in IterateLocal())
			{
				DataRow drActionEvent = dtActionEvent.NewRow();
				dtActionEvent.Rows.Add(drActionEvent);
				actionEvent.SaveData(drActionEvent);
			}
		}

		public int GetUniqueId()
		{
			// Starts one below the first candidate so the increment inside the loop yields 1000
			// for static collections and 0 otherwise. It tries each next number until no item has
			// it. Example: a non-static collection with ids 0 and 2 returns 1; a static one with
			// 1000 and 1001 returns 1002.
			int iNewId = this.IsStatic ? 999 : -1;

			bool bDuplicate = false;

			do
			{
				bDuplicate = false;
				iNewId++;

				foreach (var actionEvent in this)
				{
					if (iNewId == actionEvent.Id)
					{
						bDuplicate = true;
						break;
					}
				}

			} while (bDuplicate);

			return iNewId;
		}

		public ActionEvent GetItem(int id)
		{
			return this.GetObjectById(id.ToString(), true);
		}

		public ActionEvent GetByName(string name)
		{
			// Matches the name exactly and case-sensitively, returning the first match or null.
			foreach (ActionEvent item in this)
			{
				if (item.Name == name)
				{
					return item;
				}
			}

			return null;
		}

		public bool IsEventDefined(ActionEventType eventType)
		{
			foreach (ActionEvent item in this)
			{
				if (item.EventType == eventType)
				{
					return true;
				}
			}

			return false;
		}

		public Dictionary<string, JavascriptActionData> GetInitialUIData()
		{
			Dictionary<string, JavascriptActionData> oUIActionData = new Dictionary<string, JavascriptActionData>();

			foreach (ActionEvent actionEvent in this)
			{
				// Each event adds its own keys to the shared dictionary, so a key used by two
				// events throws ArgumentException.
				actionEvent.SetInitialUIData(oUIActionData);
			}

			return oUIActionData;
		}

		/// <summary>
		/// Executes the server code for the action event with that ID
		/// if the action event ID does not exist, a user message is thrown
		/// </summary>
		/// <param name="eventId"></param>
		/// <param name="eventNum"></param>
		/// <param name="param"></param>
		/// <returns></returns>
		public object Execute(int eventId, int eventNum, params object[] param)
		{
			foreach (var actionEvent in this)
			{
				if (actionEvent.Id == eventId)
				{
					// Because ActionEvent.Execute takes params, this passes a two-element array:
					// eventNum followed by the param array as one element. After an event's first
					// run, its cached result is returned whatever the arguments.
					return actionEvent.Execute(eventNum, param);
				}
			}

			throw new WrUserMessage(string.Format("Action server event id [{0}] does not exist", eventId), WrUserMessageType.Text, null);
		}

		public object ExecuteByName(string eventName, object[] param)
		{
			foreach (var actievEvent in this)
			{
				if (actievEvent.Name == eventName)
				{
					return actievEvent.Execute(param);
				}
			}

			throw new WrUserMessage(string.Format("Action server event [{0}] does not exist", eventName), WrUserMessageType.Text, null);
		}

		/// <summary>
		/// Removes all events that have a given dataSourceId, returns a list of IDs of the events removed
		/// This is used for deleting the datasource within the datasource tab
		/// </summary>
		/// <param name="dataSourceId"></param>
		/// <returns></returns>
		public List<int> RemoveAllForDataSourceId(int dataSourceId)
		{
			List<ActionEvent> oToRemove = new List<ActionEvent>();

			List<int> oRemovedIds = new List<int>();

			// Matches are collected first and removed afterwards, because removing from the
			// collection while enumerating it would break the enumeration.
			foreach (var actionEvent in this.IterateLocal())
			{
				if (actionEvent.ServerCode.DataSourceId == dataSourceId)
				{
					oToRemove.Add(actionEvent);
					oRemovedIds.Add(actionEvent.Id);
				}
			}

			foreach (var removedActionEvent in oToRemove)
			{
				this.Remove(removedActionEvent);
			}

			return oRemovedIds;
		}

		public List<ActionEvent> GetListSortedByName()
		{
			// Sorting a separate list leaves the collection's own order unchanged; a null Name
			// throws during the comparison.
			var list = this.ToList();
			list.Sort((x, y) => x.Name.CompareTo(y.Name));

			return list;
		}
		
		public ActionEvent AllowUpdate(string name)
		{
			var item = GetByName(name);

			// Non-static items are returned for editing as they are; a static item is copied, the
			// copy is marked non-static and added, and the added copy is returned. The copy keeps
			// the original's id and shares its ServerCode and UI items.
			if (!item.IsStatic)
			{
				return item;
			}

			return this.Add(new ActionEvent(item) { IsStatic = false });
		}
	}
}
