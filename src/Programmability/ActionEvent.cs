/*
 * ActionEvent holds one configured event: its id, name, event type, user action, the UI elements
 * it applies to, and the ServerCode it runs. It loads from a DataRow and writes back through
 * SaveData, which also saves the ServerCode into the same row and the UI items into child rows.
 * Each property setter calls ParentUpdateCheck before storing a changed value. Execute runs the
 * server code once and caches the result, which GetInitialJavascriptData and SetInitialUIData turn
 * into client-side data keyed by event type or element id. UIActionItemCollection and UIActionItem
 * carry those element ids, loaded from child rows or from a delimited string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Programmability
{
	public class ActionEvent : ConfigObj
	{
		private ServerCode serverCode; //different types of code block
		private string name;
		private int id;
		private ActionEventType eventType;
		private UserActionType userAction;
		private UIActionItemCollection uIActionItems;

		/// <summary>
		/// Caches the first non-null result of Execute; later calls return it without running the
		/// server code again, whatever parameters they pass.
		/// </summary>
		private object executeObj;

		#region Constructors

		/// <summary>
		/// With a page, the id comes from the page's ActionEvents.GetUniqueId; without one, from a
		/// GUID-based integer. The collection and ServerCode receive pageInfo even when it is null.
		/// </summary>
		public ActionEvent(PageInfo pageInfo)
		{
			this.Intitialize();
			this.Id = pageInfo == null ? Utilities.GetGuidInt() : pageInfo.SetupData.ActionEvents.GetUniqueId();
			this.UIActionItems = new UIActionItemCollection(pageInfo);
			this.ServerCode = new ServerCode(pageInfo);
		}

		/// <summary>
		/// Needs the columns id, name, user_action and event_type; both enum names are matched
		/// ignoring case.
		/// </summary>
		public ActionEvent(PageInfo pageInfo, DataRow dr, bool isStatic = false)
		{
			this.Intitialize();
			this.Id = Convert.ToInt32(dr["id"]);
			this.Name = dr["name"].ToString();
			this.UserAction = (UserActionType)Enum.Parse(typeof(UserActionType), dr["user_action"].ToString(), true);
			this.EventType = (ActionEventType)Enum.Parse(typeof(ActionEventType), dr["event_type"].ToString(), true);
			this.UIActionItems = new UIActionItemCollection(pageInfo, dr);
			this.ServerCode = new ServerCode(pageInfo, dr);
		}

		/// <summary>
		/// Copies fields directly, so ParentUpdateCheck is not called. The UI item collection and
		/// ServerCode are the same objects as in other, so edits to them show in both events.
		/// executeObj is not copied, so the copy runs its code again.
		/// </summary>
		public ActionEvent(ActionEvent other)
		{
			this.id = other.id;
			this.name = other.name;
			this.userAction = other.userAction;
			this.eventType = other.eventType;
			this.uIActionItems = other.uIActionItems;
			this.serverCode = other.serverCode;
		}

		private void Intitialize()
		{
			this.EventType = ActionEventType.None;
		}

		public override string ObjectIdentity
		{
			get
			{
				return this.Id.ToString();
			}
		}

		/// <summary>
		/// Needs both at least one UI item and an event type other than None.
		/// </summary>
		public bool HasActions
		{
			get
			{
				return (this.UIActionItems.Count > 0 && this.EventType != ActionEventType.None);
			}
		}

		#endregion

		#region Properties

		public ServerCode ServerCode
		{
			get
			{
				return this.serverCode;
			}
			set
			{
				// Each setter in this region follows the same pattern: an equal value changes
				// nothing, and a different value calls ParentUpdateCheck before it is stored. For
				// ServerCode and UIActionItems, "equal" means the same reference.
				if (this.serverCode != value)
				{
					this.ParentUpdateCheck();
					this.serverCode = value;
				}
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				if (this.name != value)
				{
					this.ParentUpdateCheck();
					this.name = value;
				}
			}
		}

		public int Id
		{
			get
			{
				return this.id;
			}
			set
			{
				if (this.id != value)
				{
					this.ParentUpdateCheck();
					this.id = value;
				}
			}
		}

		public ActionEventType EventType
		{
			get
			{
				return this.eventType;
			}
			set
			{
				if (this.eventType != value)
				{
					this.ParentUpdateCheck();
					this.eventType = value;
				}
			}
		}

		public UserActionType UserAction
		{
			get
			{
				return this.userAction;
			}
			set
			{
				if (this.userAction != value)
				{
					this.ParentUpdateCheck();
					this.userAction = value;
				}
			}
		}

		public UIActionItemCollection UIActionItems
		{
			get
			{
				return this.uIActionItems;
			}
			set
			{
				if (this.uIActionItems != value)
				{
					this.ParentUpdateCheck();
					this.uIActionItems = value;
				}
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// ServerCode writes either its data-source columns or its custom code into this row, and
		/// UIActionItems adds rows to the "uiaction" table of dr's DataSet, so dr must belong to a
		/// table in that DataSet.
		/// </summary>
		public void SaveData(DataRow dr)
		{
			dr["id"] = this.Id;
			dr["name"] = this.Name;
			dr["user_action"] = this.UserAction;
			dr["event_type"] = this.EventType;
			this.ServerCode.SaveData(dr);
			this.UIActionItems.SaveData(dr);
		}

		/// <summary>
		/// This function will run an event's server code and manipulates it into what the client side code can handle
		/// this is what creates the responses to end user actions such as accessing the textbox 
		/// </summary>
		/// <returns></returns>
		public JavascriptActionData GetInitialJavascriptData()
		{
			var obj = this.Execute();

			// Returns null both when the server code returned null and when it returned anything
			// that is not a JavascriptAction.
			if (!(obj is JavascriptAction))
			{
				return null;
			}

			return ((JavascriptAction)obj).GetReturnData(this.UserAction);
		}

		/// <summary>
		/// Outputs a dictionary of the required UI action data for each UI action
		/// 
		/// This used to be part of the PageInfo.ActionEvent.GetinitialUIData(), but moved it in for a
		/// more OOP design
		/// </summary>
		/// <returns></returns>
		public void SetInitialUIData(Dictionary<string, JavascriptActionData> data)
		{
			// With an event type set, this adds one entry keyed by the event type's name;
			// otherwise it adds one entry per UI item, keyed by ElementId. Dictionary.Add throws
			// ArgumentException on a key already present, such as a repeated element id.
			if (this.EventType != ActionEventType.None)
			{
				var actionData = this.GetInitialJavascriptData();

				if (actionData != null)
				{
					data.Add(this.EventType.ToString(), actionData);
				}
			}
			else
			{
				foreach (UIActionItem uiAction in this.UIActionItems)
				{
					// Every pass uses the same cached Execute result.
					var actionData = this.GetInitialJavascriptData();

					if (actionData != null)
					{
						data.Add(uiAction.ElementId, actionData);
					}
				}
			}
		}

		/// <summary>
		/// Wrapper Class for Server Code
		/// </summary>
		/// <param name="param"></param>
		/// <returns></returns>
		public object Execute(params object[] param)
		{
			if (this.executeObj == null)
			{
				this.executeObj = this.ServerCode.Execute(param);
			}

			return this.executeObj;
		}

		#endregion
	}

	public class UIActionItemCollection : List<UIActionItem>
	{
		private PageInfo pageInfo;

		public UIActionItemCollection(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		public UIActionItemCollection(PageInfo pageInfo, DataRow dr)
		{
			this.pageInfo = pageInfo;

			// Reads the child rows through the "actionevent_uiaction" relation.
			foreach (DataRow uiActionDr in dr.GetChildRows("actionevent_uiaction"))
			{
				this.Add(new UIActionItem(uiActionDr));
			}
		}

		public void SaveData(DataRow dr)
		{
			DataTable dtUIAction = dr.Table.DataSet.Tables["uiaction"];

			foreach (UIActionItem uiActionItem in this)
			{
				DataRow drUIAction = dtUIAction.NewRow();
				// Each row is added to the table before it is filled and linked to dr.
				dtUIAction.Rows.Add(drUIAction);
				uiActionItem.SaveData(drUIAction);
				drUIAction.SetParentRow(dr);
			}
		}


		/// <summary>
		/// Parsing accepts either ";" or ","; the getter joins with ";" only.
		/// </summary>
		private static readonly string[] DisplayDelimiters = new string[] { ";", "," };

		public string DisplayString
		{
			get
			{
				StringBuilder sb = new StringBuilder("");

				foreach (var item in this)
				{
					if (sb.Length > 0)
					{
						sb.Append(DisplayDelimiters[0]);
					}
					sb.Append(item.DisplayString);
				}

				return sb.ToString();
			}
			set
			{
				// Clearing first means an empty or whitespace value leaves the collection empty.
				// Example: "btn1;btn2,,btn3" gives three items, because empty pieces are dropped;
				// pieces are not trimmed.
				this.Clear();
				if (!string.IsNullOrWhiteSpace(value))
				{
					var items = value.Split(DisplayDelimiters, StringSplitOptions.RemoveEmptyEntries);

					foreach (string item in items)
					{
						this.Add(new UIActionItem(item));
					}
				}
			}
		}
	}

	public class UIActionItem
	{
		public string ElementId { get; set; }

		public UIActionItem(string displayString)
		{
			this.DisplayString = displayString;
		}

		public UIActionItem(DataRow dr)
		{
			this.ElementId = dr["element_id"].ToString();
		}

		public void SaveData(DataRow dr)
		{
			dr["element_id"] = this.ElementId;
		}

		/// <summary>
		/// A UI item has no separate display form; this reads and writes ElementId directly.
		/// </summary>
		public string DisplayString
		{
			get
			{
				return this.ElementId;
			}
			set
			{
				this.ElementId = value;
			}
		}
	}
}
