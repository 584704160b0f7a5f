using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// A reference such as [B7] in a formula to a cell of another section. Each time that section is
	/// written, the values of the referenced cell's formula variables are saved; the reference's value
	/// is the referenced formula evaluated on the latest saved values while data is written, and on
	/// the values of the instance being read while the intermediate file is read back.
	/// </summary>
	public class CellReference : CellVariable
	{
		private Cell cell;
		private Section section;
		private List<CellReferenceValueProvider> values = new List<CellReferenceValueProvider>();
		private int readIndex;
		private bool isPrimed;
		private bool seenSectionRead;
		private string cacheValue;
		private ICellVariableValueProvider cacheProvider;

		/// <summary>
		/// Creates the reference to the cell, replaced in formula text by the token.
		/// </summary>
		public CellReference(PageInfo pageInfo, Cell cell, string token)
			: base(pageInfo, cell.RefString, token)
		{
			this.cell = cell;
		}

		/// <summary>
		/// The referenced cell.
		/// </summary>
		public Cell Cell
		{
			get { return cell; }
		}

		/// <summary>
		/// The section holding the referenced cell.
		/// </summary>
		public Section Section
		{
			get
			{
				if (section == null)
				{
					section = pageInfo.Report.Sections.GetSection(cell.Row);
				}
				return section;
			}
		}

		/// <summary>
		/// Saves the values when the referenced section starts a new instance, so that references
		/// read while the instance is still open see it; ProcessSectionForSave then refreshes them.
		/// </summary>
		public void PrimeSectionForSave(Section section, ICellVariableValueProvider cellVariableDataProvider)
		{
			if (ReferenceEquals(section, Section))
			{
				SaveCurrentValue(cellVariableDataProvider);
				isPrimed = true;
			}
		}

		/// <summary>
		/// Saves the values of the referenced cell's variables when its section has been written.
		/// </summary>
		public void ProcessSectionForSave(Section section, ICellVariableValueProvider cellVariableDataProvider)
		{
			if (!ReferenceEquals(section, Section))
			{
				return;
			}
			if (isPrimed && values.Count > 0)
			{
				values[values.Count - 1] = new CellReferenceValueProvider(cell, cellVariableDataProvider);
				isPrimed = false;
			}
			else
			{
				SaveCurrentValue(cellVariableDataProvider);
			}
			ClearCache();
		}

		/// <summary>
		/// Moves to the saved values of the next instance each time the referenced section is read
		/// again from the intermediate file.
		/// </summary>
		public void ProcessSectionForRead(Section section)
		{
			if (!ReferenceEquals(section, Section))
			{
				return;
			}
			if (seenSectionRead && readIndex < values.Count - 1)
			{
				readIndex++;
			}
			seenSectionRead = true;
			ClearCache();
		}

		/// <summary>
		/// Forgets the cached value, so the next GetValue evaluates again.
		/// </summary>
		public void ClearCache()
		{
			cacheValue = null;
			cacheProvider = null;
		}

		private void SaveCurrentValue(ICellVariableValueProvider cellVariableDataProvider)
		{
			values.Add(new CellReferenceValueProvider(cell, cellVariableDataProvider));
		}

		/// <summary>
		/// The referenced cell's value: its text for a cell without formula, otherwise its formula
		/// evaluated on the saved values (the latest while data is written, the current instance's
		/// while the intermediate file is read), or on the given provider before anything was saved.
		/// </summary>
		public override string GetValue(ICellVariableValueProvider cellVariableDataProvider, bool convertNullToBlank = true, bool allowHiddenColumns = false)
		{
			if (cell.Formula == null)
			{
				return cell.ExecuteText;
			}
			ICellVariableValueProvider provider;
			if (values.Count == 0)
			{
				provider = cellVariableDataProvider;
			}
			else if (cellVariableDataProvider == null || cellVariableDataProvider is ExecuteDataTable)
			{
				provider = values[values.Count - 1];
			}
			else
			{
				provider = values[readIndex];
			}
			if (values.Count == 0)
			{
				object current = cell.Formula.Evaluate(provider, convertNullToBlank, allowHiddenColumns);
				return current == null ? (convertNullToBlank ? "" : null) : current.ToString();
			}
			if (cacheValue == null || !ReferenceEquals(provider, cacheProvider))
			{
				object value = cell.Formula.Evaluate(provider, convertNullToBlank, allowHiddenColumns);
				cacheValue = value == null ? null : value.ToString();
				cacheProvider = provider;
			}
			return cacheValue == null && convertNullToBlank ? "" : cacheValue;
		}

		/// <summary>
		/// The values of a formula's variables at one moment, by token.
		/// </summary>
		private class CellReferenceValueProvider : ICellVariableValueProvider
		{
			private Dictionary<string, string> values = new Dictionary<string, string>();

			public CellReferenceValueProvider(Cell cell, ICellVariableValueProvider cellVariableDataProvider)
			{
				foreach (CellVariable variable in cell.Formula.VariableCollection.Variables)
				{
					values[variable.Token] = variable.GetValue(cellVariableDataProvider, false, true);
				}
			}

			public string GetValue(CellVariable variable, bool convertNullToBlank = true)
			{
				string value;
				if (values.TryGetValue(variable.Token, out value) && value != null)
				{
					return value;
				}
				return convertNullToBlank ? "" : null;
			}
		}
	}

	/// <summary>
	/// Replaces cell references such as [B7] in formula text by tokens of CellReference variables.
	/// </summary>
	public class CellReferenceCollectionBuilder : CellVariableCollectionBuilder
	{
		/// <summary>
		/// A cell reference: group 1 the column letters, group 2 the row number, e.g. "[AB12]".
		/// </summary>
		public static readonly Regex ReferenceRegex = new Regex(@"\[([a-zA-Z]+)(\d+)\]", RegexOptions.Compiled);

		/// <summary>
		/// Creates the builder of the session.
		/// </summary>
		public CellReferenceCollectionBuilder(PageInfo pageInfo)
			: base(pageInfo, "rtok!:")
		{
		}

		/// <summary>
		/// True when the text holds a cell reference.
		/// </summary>
		public static bool HasCellReference(string text)
		{
			return text != null && ReferenceRegex.IsMatch(text);
		}

		/// <summary>
		/// Replaces each reference to an existing cell by its variable's token; one variable serves
		/// every reference to the same cell. References to no cell stay and give #REF!.
		/// </summary>
		public override string AddVariablesFromText(string text, Cell cell = null)
		{
			if (text == null)
			{
				return null;
			}
			foreach (string reference in ReferenceRegex.Matches(text).Cast<Match>().Select(m => m.Value).Distinct().ToList())
			{
				var (row, col) = Utilities.ParseCellReference(reference.ToUpper());
				Cell referencedCell = pageInfo.Report.Cells.GetCell(row, col);
				if (referencedCell == null)
				{
					continue;
				}
				CellVariable variable = GetFirstByName(referencedCell.RefString);
				if (variable == null)
				{
					variable = new CellReference(pageInfo, referencedCell, UniqueToken);
					Add(variable);
				}
				text = text.Replace(reference, "'" + variable.Token + "'");
			}
			return text;
		}

		/// <summary>
		/// Cell references need no finishing step.
		/// </summary>
		public override void FinalizeCollection()
		{
		}
	}
}
