/*
 * ServerCode chooses between two ways of running code: a method in an external assembly, named by
 * a data source id and a function name, or a CustomServerCode block. A DataSourceId of 0 or more
 * selects the assembly method, and the initial -1 selects custom code, both when saving and when
 * executing. On the assembly path, the class instance and method are resolved once and cached.
 * Each call puts a SessionInfo in front of the caller's arguments and fits the result to the
 * method's parameter list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;
using System.Reflection;
using System.Linq;

namespace QuaneVo.Api.Programmability
{
	public class ServerCode
	{
		private PageInfo pageInfo
		{
			get
			{
				return PageInfoCache.GetPageInfo(true);
			}
		}
		
		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

		private MethodInfo methodInfo;
		private Type methodType;
		private object methodObject;

		public int DataSourceId { get; set; }
		public string FunctionName { get; set; }
		public CustomServerCode CustomCode { get; set; }

		public ServerCode(PageInfo pageInfo)
		{
			this.Intitialize(pageInfo);
		}

		public ServerCode(PageInfo pageInfo, DataRow dr)
		{
			this.Intitialize(pageInfo);

			// Chooses the layout in order: a non-null datasource_id means an assembly method;
			// otherwise a non-null language column means custom code in this row; otherwise custom
			// code comes from a child row in the older format, or from this row when there is
			// none.
			if (dr.Table.Columns.Contains("datasource_id") && dr["datasource_id"] != DBNull.Value)
			{
				this.DataSourceId = Convert.ToInt32(dr["datasource_id"]);
				this.FunctionName = dr["func_name"].ToString();
			}
			else if (dr.Table.Columns.Contains("language") && dr["language"] != DBNull.Value)
			{
				// This could be ActionEvent or Report Style
				this.CustomCode = new CustomServerCode(pageInfo, dr);
			}
			else
			{
				// This is Report Style (Not Action Events URL Format)
				DataRow[] customServerEventDR = dr.GetChildRows("serverevent_servereventcustomcode");
				
				if (customServerEventDR.Length > 0)
				{
					this.CustomCode = new CustomServerCode(pageInfo, customServerEventDR[0], true);
				}
				else
				{
					this.CustomCode = new CustomServerCode(pageInfo, dr);
				}
			}
		}

		private void Intitialize(PageInfo pageInfo)
		{
			this.DataSourceId = -1;
			this.CustomCode = new CustomServerCode(pageInfo);
		}

		public void SaveData(DataRow dr)
		{
			if (this.DataSourceId >= 0)
			{
				dr["datasource_id"] = this.DataSourceId;
				dr["func_name"] = this.FunctionName;
			}
			else
			{
				this.CustomCode.SaveData(dr);
			}
		}

		/// <summary>
		/// Handles things for dll
		/// </summary>
		/// <param name="param"></param>
		/// <returns></returns>
		public object Execute(params object[] param)
		{
			if (DataSourceId >= 0)
			{
				var lstArrays = new List<object>();

				lstArrays.Add(new SessionInfo(pageInfo));
				lstArrays.AddRange(param);
				if (this.methodInfo == null)
				{
					// Runs only on the first call; GetMethod matches by name alone, and the
					// resulting methodInfo, methodType and methodObject are reused for every later
					// call.
					var dataSource = pageInfo.SetupData.DataSources.GetItem(this.DataSourceId);
					var assem = Assembly.LoadFrom(dataSource.Assembly);
					var type = assem.CreateInstance(dataSource.Class);

					this.methodObject = type;
					this.methodType = type.GetType();
					this.methodInfo = methodType.GetMethod(FunctionName);

				}

				ParameterInfo[] parameters = methodInfo.GetParameters();
				object[] args = new object[parameters.Length];

				// Copies as many arguments as fit; extras are dropped and missing ones stay null.
				// Example: for (SessionInfo s, int a, int b) with param [5], args becomes
				// [session, 5, null].
				lstArrays.CopyTo(0, args, 0, Math.Min(lstArrays.Count, args.Length));

				// Reads the last parameter, so the method needs at least one. A params parameter
				// gets every leftover argument as an object[]. Example: for (SessionInfo s, params
				// object[] rest) with param [1, 2, 3], lstArrays has 4 items and args 2 slots, so
				// length = 4 - 2 + 1 = 3 and rest is [1, 2, 3].
				if (parameters[parameters.Length - 1].GetCustomAttributes(typeof(ParamArrayAttribute), false).Length > 0)
				{
					args[args.Length - 1] = null;
					int length = lstArrays.Count - args.Length + 1;

					if (length > 0)
					{
						var paramArrayOfArguments = new object[length];
						lstArrays.CopyTo(lstArrays.Count - length, paramArrayOfArguments, 0, length);
						args[args.Length - 1] = paramArrayOfArguments;
					}
				}

				try
				{
					// The created instance is the target (a static method ignores it).
					return methodInfo.Invoke(methodObject, args);
				}
				catch
				{
					// Logs the function name and rethrows the original exception unchanged.
					logger.ErrorFormat("Error trying to invoke {0}", FunctionName);
					throw;
				}
			}
			else
			{
				return this.CustomCode.Execute(param);
			}
		}
	}
}
