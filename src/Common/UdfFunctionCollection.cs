/*
 * Holds user-defined functions loaded from a DataTable and writes them back to a DataSet. LoadData
 * checks the expected columns, turns each row into a UdfFunction with defaults for empty cells,
 * and attaches reference and namespace names from the function_reference and function_namespace
 * child relations. SaveData writes the items from IterateLocal into the function, reference and
 * namespace tables, leaving out a Formula type and an empty description or category. Lookup is by
 * exact name, and two helpers order functions by category or by name.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Common {
	using ConfigCollection = ConfigCollection<UdfFunction>;
    public class UdfFunctionCollection: ConfigCollection {
		private static Logger logger = Log.GetLogger("Lanvalin Logger");
		public UdfFunctionCollection() : base(true) {}
		public UdfFunctionCollection(PageInfo pageInfo, DataTable dt, bool isStatic=false): this() {
	        LoadData(pageInfo, dt, isStatic);
        }
		
		/// <summary>
		/// Existing items are cleared first, so loading twice does not accumulate them. The parent
		/// collection comes from the page's parent configuration and can be null.
		/// </summary>
		private void LoadData(PageInfo pageInfo, DataTable dt, bool isStatic = false) {
	        Clear();
			this.IsStatic = isStatic;
			this.SetParentCollection(pageInfo.SetupData.ParentConfig?.Functions);

			if (dt != null) {
				Utilities.VerifyColumnName(dt, "description");
				Utilities.VerifyColumnName(dt, "category");
				Utilities.VerifyColumnName(dt, "type");
				Utilities.VerifyColumnName(dt, "event_type");
                Utilities.VerifyColumnName(dt, "available_in");
                Utilities.VerifyColumnName(dt, "filter_return_type");
                Utilities.VerifyColumnName(dt, "weight");
                Utilities.VerifyColumnName(dt, "min_args");
                Utilities.VerifyColumnName(dt, "max_args");
                Utilities.VerifyColumnName(dt, "variable_arguments");
                Utilities.VerifyColumnName(dt, "arguments_json");
                Utilities.VerifyColumnName(dt, "disable_database_grouping");

                foreach (DataRow row in dt.Rows) {
                    var function = new UdfFunction() { IsStatic = isStatic };
					function.Name = row["name"].ToString();
					// Enum values are parsed by name, so an unknown name throws; an empty cell
					// falls back to Formula.
					function.Type = (row["type"] == DBNull.Value) 
						? UdfFunctionType.Formula 
						: (UdfFunctionType)Enum.Parse(typeof(UdfFunctionType), row["type"].ToString());
					function.Description = row["description"].ToString();
					function.Category = row["category"].ToString();
					
					// Example: min_args 1 and max_args 3 produce arg0 (required) plus arg1 and
					// arg2 (optional), with variable arguments turned off.
					if (row["arguments_json"].ToString() == "") {
						// If arguments are empty, use min/max and "arg<i>" names
						
						int minArgs = Convert.ToInt32(row["min_args"]);
						int maxArgs = Convert.ToInt32(row["max_args"]);
                        for (int i = 0; i < maxArgs; i++) {
                            function.ArgumentsList.Add( new Data.FormulaFunctionArgumentInfo() {
                              Name = "arg" + i.ToString(),
                              Description = "", 
                              Required = (i < minArgs)  
                            });
                        }
                        function.VariableArguments = false;
                    } else {
						// Arguments contains an argument list with names, descriptions, type and constraints

						function.ArgumentsJson = row["arguments_json"].ToString();
                        // bool.Parse accepts only True or False, ignoring case, so an empty
                        // variable_arguments cell throws when arguments_json is set.
                        function.VariableArguments = bool.Parse(row["variable_arguments"].ToString());
					}
                    // An empty cell, including DBNull, leaves database grouping enabled.
                    if (row["disable_database_grouping"].ToString() != "") {
                        function.DisableDatabaseGrouping = bool.Parse(row["disable_database_grouping"].ToString());
                    } else {
                        function.DisableDatabaseGrouping = false;
                    }


                    function.Language = row["language"].ToString();
					function.AvailableIn = (row["available_in"] == DBNull.Value)
						? UdfFunctionAvailableType.Formula
						: (UdfFunctionAvailableType)Enum.Parse(typeof(UdfFunctionAvailableType), row["available_in"].ToString());

                    // Defaults to String when the cell is empty.
                    function.FilterReturnType = (dt.Columns.Contains("filter_return_type")) && !String.IsNullOrEmpty(row["filter_return_type"].ToString())
                        ? row["filter_return_type"].ToString() : "String";
                    // A null weight counts as 0, and event_type stays unset when its cell is null.
                    function.Weight = (row["weight"] != DBNull.Value ? Convert.ToInt32(row["weight"]) : 0);
                    if (row["event_type"] != DBNull.Value) {
                        function.EventType = (ServerEventType)Enum.Parse(typeof(ServerEventType), row["event_type"].ToString());
                    }
                    function.ProgramCode = row["program_code"].ToString();

                    // Child rows come through named relations in the DataSet, and empty names are
                    // skipped.
                    foreach(DataRow refRow in row.GetChildRows("function_reference")) {
                        var value = refRow["name"].ToString();
                        if (!String.IsNullOrEmpty(value)) {
                            function.References.Add(value);
                        }
                    }
                    foreach(DataRow usingRow in row.GetChildRows("function_namespace")) {
                        var value = usingRow["name"].ToString();
                        if (!String.IsNullOrEmpty(value)) {
                            function.Namespaces.Add(value);
                        }
                    }

                    this.Add(function);
				}
			}
		}
		/// <summary>
		/// The name comparison is case-sensitive, the first match wins, and a missing name gives
		/// null.
		/// </summary>
		public UdfFunction GetItem(string name) {
			foreach (UdfFunction item in this) {
				if (item.Name == name)
					return item;
			}
			return null;
		}
		public void SaveData(DataSet ds) {
			DataTable funcTbl = ds.Tables["function"];
            DataTable refTbl = ds.Tables["reference"];
            DataTable namespaceTbl = ds.Tables["namespace"];

            // Only items returned by IterateLocal are written.
            foreach (var function in this.IterateLocal()) {
				DataRow funcRow = funcTbl.NewRow();
				funcRow["name"] = function.Name;
				// A Formula type is left out, and LoadData reads the empty cell back as Formula.
				if (function.Type != UdfFunctionType.Formula) {
					funcRow["type"] = function.Type;
				}
				if (!String.IsNullOrEmpty(function.Description)) {
					funcRow["description"] = function.Description;
				}
				if (!String.IsNullOrEmpty(function.Category)) {
					funcRow["category"] = function.Category;
				}
                funcRow["arguments_json"] = function.ArgumentsJson;
				funcRow["min_args"] = function.MinArguments;
                funcRow["max_args"] = function.MaxArguments;
                funcRow["variable_arguments"] = function.VariableArguments;
                funcRow["language"] = function.Language;
				
				// event_type is written only for Event functions that have one set.
				if (function.Type == UdfFunctionType.Event && function.EventType != null) {
					funcRow["event_type"] = function.EventType;
				}

                funcRow["program_code"] = function.ProgramCode;
				funcRow["available_in"] = function.AvailableIn;
                funcRow["filter_return_type"] = function.FilterReturnType;
                funcRow["weight"] = function.Weight;
                funcRow["disable_database_grouping"] = function.DisableDatabaseGrouping;
                funcTbl.Rows.Add(funcRow);
				
				foreach (string refStr in function.References) {
                    DataRow refRow = refTbl.NewRow();
					refTbl.Rows.Add(refRow);
                    refRow["name"] = refStr;
                    refRow.SetParentRow(funcRow);
				}
                foreach (string usingStr in function.Namespaces) {
                    DataRow usingRow = namespaceTbl.NewRow();
					namespaceTbl.Rows.Add(usingRow);
                    usingRow["name"] = usingStr;
                    usingRow.SetParentRow(funcRow);
				}
			}
		}
        public UdfFunctionCollection Clone() {
			UdfFunctionCollection funcCol = new UdfFunctionCollection();
			// The parent collection is shared by reference, while each local item is copied
			// through UdfFunction.Clone.
			funcCol.ParentCollection = this.ParentCollection;
			foreach (UdfFunction co in this.IterateLocal()) {
				UdfFunction c = co.Clone();
				funcCol.Add(c);
			}
			return funcCol;
		}
        /// <summary>
        /// Compares categories while ignoring case and reduces the result to -1, 0 or 1; "abc"
        /// against "ABD" gives -1.
        /// </summary>
        public class UdfFunctionCategoryComparer : IComparer<UdfFunction> {

            public int Compare(UdfFunction functionX, UdfFunction functionY) {
                if (string.Compare(functionX.Category, functionY.Category, true) > 0) {
                    return 1;
                } else {
                    if (string.Compare(functionX.Category, functionY.Category, true) < 0) {
                        return -1;
                    } else {
                        return 0;
                    }
                }
            }
        }
        public List<UdfFunction> GetListSortedByName() {
            // return items as list
            List<UdfFunction> tempFunctionalList = ToList();
            // and sort
            tempFunctionalList.Sort((x, y) => x.Name.CompareTo(y.Name));
            return tempFunctionalList;
        }
    }
}
