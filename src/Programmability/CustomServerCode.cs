/*
 * CustomServerCode holds user-written program code with its language, assembly references and
 * namespaces. It compiles the code on the first Execute and reuses that compiler for later calls.
 * It loads from two row layouts: an older one with a "codeblock" column and fixed relation names,
 * or one with a "program_code" column and relations named after the row's table. SaveData writes
 * only the second layout. References and namespaces can also be read and written as delimited
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Programmability
{
	public class CustomServerCode
	{
		/// <summary>
		/// Fetched from PageInfoCache on every access rather than kept from a constructor argument.
		/// </summary>
		private PageInfo pageInfo
		{
			get
			{
				return PageInfoCache.GetPageInfo(true);
			}
		}
		private CompilerBase compiler;

		public string ProgramCode { get; set; }
		public CodeLanguage Language { get; set; }
		public List<string> References { get; set; }
		public List<string> Namespaces { get; set; }

		public CustomServerCode(PageInfo pageInfo)
		{
			this.References = new List<string>();
			this.Namespaces = new List<string>();
		}

		//ActionEvent Old Style, contains serverEvents information
		//Reports Styles Still contains the ServerEvents tab
		public CustomServerCode(PageInfo pageInfo, DataRow dr, bool loadOldServerEventFormat = false)
		{
			this.References = new List<string>();
			this.Namespaces = new List<string>();
			
			if (loadOldServerEventFormat) //ActionEvents Style
			{
				// Enum.Parse here is case-sensitive, unlike the parsing in ActionEvent.
				this.Language = (CodeLanguage)Enum.Parse(typeof(CodeLanguage), dr["language"].ToString());
				this.ProgramCode = dr["codeblock"].ToString();

				foreach (DataRow drReference in dr.GetChildRows("servereventcustomcode_servereventreference"))
				{
					this.References.Add(drReference["name"].ToString());
				}

				foreach (DataRow drNamespace in dr.GetChildRows("servereventcustomcode_servereventnamespace"))
				{
					this.Namespaces.Add(drNamespace["name"].ToString());
				}
			}
			else //ReportStyle
			{
				this.Language = (CodeLanguage)Enum.Parse(typeof(CodeLanguage), dr["language"].ToString());

				this.ProgramCode = dr["program_code"].ToString();

				// Relation names follow the table name; for a table named "serverevent" they are
				// "serverevent_reference" and "serverevent_namespace".
				foreach (DataRow drReference in dr.GetChildRows(string.Format("{0}_reference", dr.Table.TableName)))
				{
					this.References.Add(drReference["name"].ToString());
				}

				foreach (DataRow drNamespace in dr.GetChildRows(string.Format("{0}_namespace", dr.Table.TableName)))
				{
					this.Namespaces.Add(drNamespace["name"].ToString());
				}
			}
			
		}

		public void SaveData(DataRow dr)
		{
			// Always writes the newer layout, so code loaded from the "codeblock" layout is saved
			// back as "program_code". The DataSet must contain "reference" and "namespace" tables.
			dr["program_code"] = this.ProgramCode;
			dr["language"] = this.Language;

			DataTable dtReference = dr.Table.DataSet.Tables["reference"];
			DataTable dtNamespace = dr.Table.DataSet.Tables["namespace"];

			foreach (string reference in this.References)
			{
				DataRow drReference = dtReference.NewRow();
				dtReference.Rows.Add(drReference);
				drReference["name"] = reference;
				drReference.SetParentRow(dr);
			}

			foreach (string nameSpace in this.Namespaces)
			{
				DataRow drNamespace = dtNamespace.NewRow();
				dtNamespace.Rows.Add(drNamespace);
				drNamespace["name"] = nameSpace;
				drNamespace.SetParentRow(dr);
			}
		}

		private static readonly string[] DisplayDelimiters = new string[] { ";", "," };

		public string ReferencesDisplayString
		{
			get
			{
				return GetDelimitedString(this.References, DisplayDelimiters);
			}
			set
			{
				SetDelimitedString(this.References, value, DisplayDelimiters);
			}
		}

		public string NamespacesDisplayString
		{
			get
			{
				return GetDelimitedString(this.Namespaces, DisplayDelimiters);
			}
			set
			{
				SetDelimitedString(this.Namespaces, value, DisplayDelimiters);
			}
		}

		/// <summary>
		/// Skips null or whitespace entries and trims the rest. Example: [" System ", "",
		/// "System.Data"] gives "System;System.Data".
		/// </summary>
		private string GetDelimitedString(List<string> list, string[] delimiters)
		{
			if (list == null)
			{
				return "";
			}

			StringBuilder sb = new StringBuilder("");

			foreach (var item in list)
			{
				if (!string.IsNullOrWhiteSpace(item))
				{
					if (sb.Length > 0)
					{
						sb.Append(delimiters[0]);
					}
					sb.Append(item.Trim());
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Splits on either ";" or ",", dropping empty pieces and trimming the others; a
		/// whitespace-only piece such as the middle of "a; ;b" is kept as "", which the getter then
		/// skips.
		/// </summary>
		private void SetDelimitedString(List<string> list, string delimitedStr, string[] delimiters)
		{
			list.Clear();

			if (!string.IsNullOrWhiteSpace(delimitedStr))
			{
				var items = delimitedStr.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

				foreach (var item in items)
				{
					list.Add(item.Trim());
				}
			}
		}

		/// <summary>
		/// Handles Custom Code
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		public object Execute(object[] args)
		{
			// Blank code returns null without building a compiler.
			if (string.IsNullOrWhiteSpace(this.ProgramCode))
			{
				return null;
			}


			// The compiler is built once; later changes to ProgramCode, Language, References or
			// Namespaces do not reach the cached compiler.
			if (this.compiler == null)
			{
				this.compiler = CompilerBase.GetCompiler(pageInfo, this.Language.ToString(), this.ProgramCode, false, this.References.ToArray(), this.Namespaces.ToArray(), false);
			}

			return this.compiler.Evaluate(args, false);
		}
	}
}
