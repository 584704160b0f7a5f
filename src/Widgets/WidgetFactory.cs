using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.IO;

using QuaneVo.Api.Common;

namespace QuaneVo.Api.Widgets
{
	/// <summary>
	/// Static class of factories used to create the widget within various scenarios (design, preview, execution) 
	/// for different widget implementations (FusionCharts, Gauges, Geochart, Google Maps, Tabular, etc).
	/// </summary>
	public abstract class WidgetFactory
	{
		/// <summary>
		/// Maps a stored widget name to its factory type. The keys are the names written to the
		/// "built_in_type" and "name" columns, so renaming a key breaks loading of widgets already
		/// saved under the old name.
		/// </summary>
		private static Dictionary<string, Type> WidgetTypes = new Dictionary<string, Type>()
				{
					{"Chart", typeof(FusionChartWidgetFactory)},
					{"Gauge", typeof(GaugeWidgetFactory)},
					{"GoogleMap", typeof(GoogleMapWidgetFactory)},
					{"Map", typeof(GeoChartWidgetFactory)},
					{"TabularReport", typeof(TabularReportWidgetFactory)}
				};

		/// <summary>
		/// Used to load the widget from a <see cref="WidgetParcel"/> that is sent to the server from the client 
		/// browser when a widget has been modified. In this scenario the widget data may not be present and must
		/// be queried from the database.
		/// </summary>
		/// <param name="widgetParcel">Contains the serialized widget in its current state (only modifications)
		/// in the designer are stored</param>
		/// <param name="sessionInfo">Contains session specific information such as the connect string, debug level,
		/// and dynamic commands</param>
		/// <returns>A <see cref="Widget"/> object ready to be rendered by a <see cref="Entities.ReportPageInfo"/> object</returns>
		public abstract Widget Load(WidgetParcel widgetParcel, SessionInfo sessionInfo);

		/// <summary>
		/// Used to load a widget from existing the target page report (.rptx) where the widget has previously been inserted 
		/// into a page header or footer section.
		/// </summary>
		/// <param name="dr">Contains the serialized widget (<see cref="System.Data.DataRow"/>)from the target 
		/// page report/// and contains widget specific data as well as common widget data such as height, width, filter ids, 
		/// etc.</param>
		/// <param name="sessionInfo">Contains session specific information such as the connect string, debug level,
		/// and dynamic commands</param>
		/// <returns>A <see cref="Widget"/> object ready to be rendered by a <see cref="Entities.ReportPageInfo"/> object</returns>
		public abstract Widget Load(DataRow dr, SessionInfo sessionInfo);
		
		/// <summary>
		/// Performs any post-load actions on the widget. This is usually done to re-register a 
		/// <see cref="Widget"/>'s QueryInfo with the <see cref="Scheduling"/> object.
		/// </summary>
		/// <param name="widget">The widget to finish initializing.</param>
		public abstract void AfterWidgetPropertiesLoad(Widget widget);

		/// <summary>
		/// Used to save a widget to a target <see cref="Entities.ReportSet"/> object prior to being saved to the 
		/// target page report (.prptx).
		/// </summary>
		/// <param name="widget">The widget object to save</param>
		public abstract void Save(Widget widget, DataRow dr);

		/// <summary>
		/// Gets the type of the <see cref="WidgetParcel"/> object.
		/// </summary>
		/// <value>The type of the widget parcel object.</value>
		public abstract Type WidgetDataParcelType { get; }

		/// <summary>
		/// Gets the type of the widget.
		/// </summary>
		/// <value>The type of the widget.</value>
		public abstract Type WidgetType { get; }

		/// <summary>
		/// Gets a values containing the remote javascript URLs that are required by the widget.
		/// </summary>
		/// <value>The remote javascript URLs.</value>
		public abstract string[] RemoteJavascriptUrls { get; }

		/// <summary>
		/// Gets the internal javascript files required by the widget.
		/// </summary>
		/// <value>The internal javascript files.</value>
		public abstract string[] InternalJavascriptFiles { get; }

		/// <summary>
		/// Gets the url of the toolbar icon 
		/// </summary>
		/// <value>The toolbar icon URL.</value>
		public abstract string ToolbarIconUrl { get; }

		/// <summary>
		/// Gets the type of the wizard control.
		/// </summary>
		/// <value>The type of the wizard control.</value>
		public abstract Type WizardControlType { get; }

		/// <summary>
		/// Gets the client wizard control class.
		/// </summary>
		/// <value>The client wizard control class.</value>
		public abstract string ClientWizardCtrlClass { get; }

		/// <summary>
		/// Gets the wizard dialog title.
		/// </summary>
		/// <value>The wizard dialog title.</value>
		public abstract string WizardDialogTitle { get; }

		/// <summary>
		/// Gets the wizard button title.
		/// </summary>
		/// <value>The wizard button title.</value>
		public abstract string ToolbarButtonTitle { get; }

		/// <summary>
		/// Used to determine if this widget type is allowed to be loaded on the page. 
		/// Example of usage might be whether data analysis is allowed for the current user.
		/// </summary>
		/// <param name="pageInfo">The pageinfo.</param>
		/// <returns>True of the widget type is allowed to be loaded; False otherwise.</returns>
		public abstract bool IsWidgetTypeAllowed(PageInfo pageInfo);
		
		/// <summary>
		/// Gets a stream of the common Javascript code.
		/// </summary>
		/// <value>The common javascript SRC.</value>
		public static Stream CommonJavascriptSrc
		{
			get
			{
				// The order matters because the scripts are joined into one block in this order,
				// so a later script can use what an earlier one defines.
				return GetJavascriptSrcFromResources(new string[] {"Widget", "DoubleLinkedList", "LRUCache", "ValueFormatter", "Utilities", "ClientInfo", "SimpleReport" });
			}
		}

		/// <summary>
		/// Provides a list of available widgets.
		/// </summary>
		/// <value>The widget names.</value>
		public static string[] WidgetNames
		{
			// The order follows the dictionary's enumeration, so callers should not rely on it.
			get	{ return WidgetTypes.Keys.ToArray(); }
		}

		/// <summary>
		/// Loads the widget.
		/// </summary>
		/// <param name="sessionInfo">The session info.</param>
		/// <param name="widgetName">Name of the widget.</param>
		/// <param name="widgetParcel">The widget parcel.</param>
		/// <returns>the loaded <see cref="Widget" /></returns>
		public static Widget LoadFromWidgetParcel(SessionInfo sessionInfo, string widgetName, WidgetParcel widgetParcel)
		{
			// The factory loads the widget-specific part first; the common fields below are then
			// set on top and replace any value the factory set.
			Widget widget = GetInstance(widgetName).Load(widgetParcel, sessionInfo);

			widget.Id = widgetParcel.id;
			widget.Height = widgetParcel.height;
			widget.Width = widgetParcel.width;
			widget.FitToCell = widgetParcel.fitToCell;
			// Throws if the parcel has no data cell ids, so the client must always send an array,
			// even an empty one.
			widget.DataCellIds = widgetParcel.dataCellIds.ToList();

			return widget;
		}

		/// <summary>
		/// Loads the widget.
		/// </summary>
		/// <param name="dr">The dr.</param>
		/// <param name="sessionInfo">The session info.</param>
		/// <param name="widgetName">Name of the widget.</param>
		/// <returns>the loaded <see cref="Widget" /></returns>
		public static Widget LoadFromDataRow(DataRow dr, SessionInfo sessionInfo, string widgetName)
		{
			// Falls back to the generic row when no child row has a matching id.
			DataRow tmpRow = dr;

		  //If there are child rows, then this widget was saved with a subreport. so find the data series widget row and replace 
			if (dr.Table.ChildRelations.Count > 0)
			{
				bool found = false;
				
				foreach (System.Data.DataRelation relation in dr.Table.ChildRelations)
				{
					foreach (System.Data.DataRow row in dr.GetChildRows(relation))
					{
						// Child rows are tied by the shared "id" column, and the first match
						// across all relations is used.
						if (row["id"].Equals(dr["id"]))
						{
							tmpRow = row;

							found = true;

							break;
						}
					}

					if (found)
					{
						break;
					}
				}
			}

			// The widget-specific load reads the child row, while the common fields below are
			// always read from the generic row "dr".
			Widget widget = GetInstance(widgetName).Load(tmpRow, sessionInfo);

			// These calls run after the widget-specific load, so they only protect the common
			// reads below, which use "fit_to_cell" and "data_cell_ids".
			Utilities.VerifyColumnName(dr.Table, "fit_to_cell");
			Utilities.VerifyColumnName(dr.Table, "use_cell_format");
			Utilities.VerifyColumnName(dr.Table, "decimal_places");
			Utilities.VerifyColumnName(dr.Table, "decimal_symbol");
			Utilities.VerifyColumnName(dr.Table, "use_thousands_separator");
			Utilities.VerifyColumnName(dr.Table, "thousands_separator");
			Utilities.VerifyColumnName(dr.Table, "use_currency_symbol");
			Utilities.VerifyColumnName(dr.Table, "currency_symbol");
			Utilities.VerifyColumnName(dr.Table, "append_percent_sign");
			Utilities.VerifyColumnName(dr.Table, "data_cell_ids");

			// int.Parse throws on an empty or non-numeric id, height or width, so these columns
			// must always be filled.
			widget.Id = int.Parse(dr["id"].ToString());
			widget.Height = int.Parse(dr["height"].ToString());
			widget.Width = int.Parse(dr["width"].ToString());
			// An empty value counts as false; any other value must be "True" or "False" in any
			// case, or bool.Parse throws.
			widget.FitToCell = (dr["fit_to_cell"].ToString() == "" ? false : bool.Parse(dr["fit_to_cell"].ToString()));
			string ids = dr["data_cell_ids"].ToString();
			if(ids != "")
			{
				// Stored as a comma list such as "3,7,12", which gives [3, 7, 12]. A blank entry,
				// as in "3,,7", makes int.Parse throw. An empty string leaves the ids the factory
				// set.
				widget.DataCellIds = ids.Split(',').Select(id => int.Parse(id)).ToList();
			}
			
			// A new factory instance, not the one used to load. This runs last so the hook sees
			// the id, size and cell ids already set.
			GetInstance(widgetName).AfterWidgetPropertiesLoad(widget);
			
			return widget;
		}

		/// <summary>
		/// Saves the Widget to the dataset row.
		/// </summary>
		/// <param name="pageInfo">The page info.</param>
		/// <param name="widget">The widget to save to a dataset row.</param>
		/// <param name="ds">The dataset of page definitions to save the widget data to.</param>
		/// <param name="widgetName">Name of the widget. We don't want to always rely on the widget.Name value as
		/// the names may change over time.</param>
		public static void SaveToDataRow(PageInfo pageInfo, Widget widget, DataSet ds, string widgetName)
		{
			// The dataset must already have a "widget" table with an "id" column; there is no null
			// check on it.
			DataTable dtWidget = ds.Tables["widget"];
			DataTable dtWidgetDetails;

			/* Create a new table in the dataset for the current widget type */
			string tableName = widget.Name.ToLower();

			// One detail table per widget type, named after widget.Name in lower case, so it is
			// created only for the first widget of each type.
			if (!ds.Tables.Contains(tableName))
			{
				dtWidgetDetails = ds.Tables.Add(tableName);
				dtWidgetDetails.Columns.Add("id");

				/* Create a parent-child relation between the generic widget data table and the widget-specific table */
				dtWidgetDetails.ParentRelations.Add(dtWidget.Columns["id"], dtWidgetDetails.Columns["id"]).Nested = true;
			}
			else
			{
				dtWidgetDetails = ds.Tables[tableName];
			}

			// Both rows get the same id, which is what the nested relation and LoadFromDataRow use
			// to match them.
			DataRow row = dtWidget.NewRow();
			DataRow row2 = dtWidgetDetails.NewRow();

			/* The fit_to_cell and name columns were introduced in version 2011.1.530 
			 *	and a server upgrade operation has been written to alter the correct 
			 * tables at sign on.The following functions do not need to be present 
			 * once the v2011.1.530 code is released. 
			 */
			Utilities.VerifyColumnName(dtWidget, "fit_to_cell");
			// Without these, assigning the columns below would throw on an older dataset schema.
			Utilities.VerifyColumnName(dtWidget, "name");
			Utilities.VerifyColumnName(dtWidget, "built_in_type");
			Utilities.VerifyColumnName(dtWidget, "data_cell_ids");

			row["id"] = widget.Id;
			row2["id"] = widget.Id;
			row["height"] = widget.Height;
			row["width"] = widget.Width;
			row["fit_to_cell"] = widget.FitToCell;
			// Stores the registry key, not widget.Name, because GetInstance looks it up when
			// loading.
			row["built_in_type"] = widgetName;
			row["name"] = widgetName;

			/* Each widget is tied to its specific DataCell id and is saved in the database
			 * as a comma-delimited list
			 */
			row["data_cell_ids"] = String.Join(",", widget.DataCellIds);

			// The factory fills the detail row before either row is added. The parent row goes in
			// first so the child row's id has a parent when the relation's constraint is checked.
			GetInstance(widgetName).Save(widget, row2);

			dtWidget.Rows.Add(row);
			dtWidgetDetails.Rows.Add(row2);
		}

		/// <summary>
		/// Creates a new factory instance on every call, and throws for an unknown name or a type
		/// without a public parameterless constructor.
		/// </summary>
		public static WidgetFactory GetInstance(string widgetName)
		{
			Type type = GetFactoryType(widgetName);

			if(type.GetConstructor(new Type[] {}) == default(ConstructorInfo))
			{
				throw new Exception(String.Format("Error instantiating {0}; parameterless constructor must be defined.", type));
			}

			return (WidgetFactory)type.GetConstructor(new Type[] {}).Invoke(null);
		}

		private static Type[] GetAllWidgetTypes()
		{
			return WidgetTypes.Values.ToArray();
		}

		/// <summary>
		/// Gets the factory type.
		/// </summary>
		/// <param name="widgetName">Name of the widget.</param>
		/// <returns></returns>
		public static Type GetFactoryType(string widgetName)
		{
			// The key match is case-sensitive, so "chart" does not find "Chart".
			if (WidgetTypes.ContainsKey(widgetName))
				return WidgetTypes[widgetName];
			else
				throw new Exception(String.Format("Factory class not found for \"{0}\" widget.", widgetName));
		}


		/// <summary>
		/// Returns the named resources joined into one stream, one per line and in the given order,
		/// with the position reset to 0 so the caller can read from the start. The caller owns the
		/// stream.
		/// </summary>
		public static Stream GetJavascriptSrcFromResources(string[] scripts)
		{
			var mStream = new MemoryStream();
			var sw = new StreamWriter(mStream);

			foreach (var script in scripts)
			{
				Stream stream = null;
				try
				{
					// Picks ES5 script builds when the command-line renderer is set up, and ES6
					// otherwise.
					var fileContent = Utilities.GetClientScript(script + ".js", SystemConfiguration.UseWkHtmlToImage ? SupportedECMAScriptVersion.ES5 : SupportedECMAScriptVersion.ES6);

					sw.WriteLine(fileContent);
					sw.Flush();
				}
				finally
				{
					// "stream" is never assigned, so this dispose never does anything.
					stream?.Dispose();
				}
			}
			mStream.Flush();
			// Rewinds the stream; without this a reader would start at the end and read nothing.
			mStream.Position = 0;

			return mStream;
		}
	}
}
