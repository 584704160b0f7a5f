/*
 * Builds a chain of sort levels and a sort tree over row file positions, cached in the file fn.
 * When fn does not exist, rows are fed through Process to build the tree and Save writes it. When
 * fn exists the tree is loaded, Process and Save do nothing, and Reset and GetNext walk it. Each
 * ExecuteSortSortLevel groups rows by one sort formula and points to the next level, and the chain
 * ends in the ExecuteSortColumnLevel that evaluates column sort values for the leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaneVo.Api.ExecuteData
{
	using Common;
	using Reports;

	public class ExecuteSorts : List<ExecuteSortLevel>
	{
		private ExecuteSortNode rootNode;
		private string fn;
		private bool isFirst;
		private Int64 lastFilePos = -1;
		private bool hasChangedDynamicSort;

		/// <summary>
		/// Uses each sort's own flag as the original, so every level walks left to right.
		/// </summary>
		public ExecuteSorts(PageInfo pageInfo, ReportSortCollection sorts, string fn, List<string> columnSorts, Int32? columnSortIdx, bool? columnSortAscending)
		{
			List<bool> AscendingFlags = new List<bool>();
			foreach (var sort in sorts)
			{
				AscendingFlags.Add(sort.AscendingFlag);
			}

			Initialize(pageInfo, sorts, AscendingFlags, fn, columnSorts, columnSortIdx, columnSortAscending);
		}

		public ExecuteSorts(PageInfo pageInfo, ReportSortCollection sorts, List<bool> originalAscending, string fn, List<string> columnSorts, Int32? columnSortIdx, bool? columnSortAscending)
		{
			Initialize(pageInfo, sorts, originalAscending, fn, columnSorts, columnSortIdx, columnSortAscending);
		}

		private void Initialize(PageInfo pageInfo, ReportSortCollection sorts, List<bool> originalAscending, string fn, List<string> columnSorts, Int32? columnSortIdx = null, bool? columnSortAscending = null)
		{
			this.fn = fn;
			this.hasChangedDynamicSort = sorts.HasChangedDynamicSort;

			// The caller's columnSorts list is overwritten with the rewritten texts.
			for (int i = 0; i < columnSorts.Count; i++)
			{
				columnSorts[i] = Entity.ReplaceLanvalinFormulaFields(pageInfo, columnSorts[i]);
			}

			ExecuteSortLevel sLevel = new ExecuteSortColumnLevel(pageInfo, columnSorts, columnSortIdx, columnSortAscending);
			Add(sLevel);

			// Levels are built from last to first and inserted at the front, so each one can point
			// to the next. Example: sorts Region and Year give [Region, Year, column level], with
			// this[0] at the top.
			for (int i = sorts.Count - 1; i >= 0; --i)
			{
				var sort = sorts[i];
				ExecuteSortLevel level = new ExecuteSortSortLevel(pageInfo, sort, originalAscending[i], sLevel);
				Insert(0, level);
				sLevel = level;
			}

			// isFirst is false when the tree is read from the cache file, and true when this
			// instance has to build it.
			if (File.Exists(fn))
			{
				isFirst = false;
				using (var reader = new BinaryReader(Utilities.TryOpenFile(this.fn, FileMode.Open, FileAccess.Read, 5, 100)))
				{
					rootNode = ExecuteSortNode.DeSerialize(reader, this[0], null);
				}
			}
			else
			{
				isFirst = true;
				if (sorts.Count > 0)
				{
					rootNode = new ExecuteSortBranch(this[0] as ExecuteSortSortLevel, null, null);
				}
				else
				{
					rootNode = new ExecuteSortLeaf(this[0] as ExecuteSortColumnLevel, null, null);
				}
			}
		}

		public bool UseGet
		{
			get
			{
				return this.hasChangedDynamicSort;
			}
		}

		public void Process(ExecuteDataTable executeDt)
		{
			// A row is taken only when its file position is above the last one taken, so repeated
			// or earlier positions are skipped.
			if (isFirst && (executeDt.ActualFilePos > lastFilePos))
			{
				rootNode.Process(executeDt);
				lastFilePos = executeDt.ActualFilePos;
			}
		}

		public void Reset(Int64 filePos)
		{
			if (!isFirst)
			{
				rootNode.Reset(filePos);
			}
		}

		public Int64 GetNext()
		{
			// While the tree is being built there is nothing to walk yet.
			if (isFirst)
			{
				return -1;
			}
			return rootNode.GetNext();
		}

		public void Save()
		{
			if (!isFirst)
			{
				return;
			}

			// FileMode.Create replaces any file already at fn.
			using (var writer = new BinaryWriter(File.Open(fn, FileMode.Create, FileAccess.ReadWrite)))
			{
				rootNode.Serialize(writer);
			}
		}
	}

	/// <summary>
	/// Marker base; node construction and deserialization check for the two subclasses by type.
	/// </summary>
	public abstract class ExecuteSortLevel
	{
	}

	public class ExecuteSortSortLevel : ExecuteSortLevel
	{
		private CellFormula formula;

		public ExecuteSortSortLevel(PageInfo pageInfo, Sort sort, bool isAscending, ExecuteSortLevel nextSort)
		{
			if (sort.IsFormula)
			{
				formula = sort.Formula;
			}
			else
			{
				formula = CellFormula.CreateFormula(pageInfo, sort.IsFormula ? sort.SortText : "={" + sort.SortText + "}", CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.AggFunction | CellVariableCollectionFilter.Parameter);
			}
			this.NextSort = nextSort;
			// The walk is reversed when the current flag differs from the one the tree was built
			// with. Example: a tree built ascending and now sorted descending gives LeftToRight
			// false.
			this.LeftToRight = (sort.AscendingFlag == isAscending);
		}

		public string GetValue(ExecuteDataTable executeDt)
		{
			return formula.Evaluate(executeDt, true, false).ToString();
		}

		public bool LeftToRight { get; private set; }
		public ExecuteSortLevel NextSort { get; private set; }

		public ExecuteSortNode NewNode(ExecuteSortBranch parent, string value)
		{
			if (NextSort is ExecuteSortSortLevel)
			{
				return new ExecuteSortBranch(NextSort as ExecuteSortSortLevel, parent, value);
			}
			else
			{
				return new ExecuteSortLeaf(NextSort as ExecuteSortColumnLevel, parent, value);
			}
		}
	}

	public class ExecuteSortColumnLevel : ExecuteSortLevel
	{
		List<CellFormula> columnSortFormulas;

		public ExecuteSortColumnLevel(PageInfo pageInfo, List<string> columnSorts, Int32? columnSortIdx = null, bool? columnSortAscending = null)
		{
			columnSortFormulas = new List<CellFormula>();
			foreach (var sort in columnSorts)
			{
				columnSortFormulas.Add(CellFormula.CreateFormula(pageInfo, sort.StartsWith("=") ? sort : "={" + sort + "}", CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.AggFunction | CellVariableCollectionFilter.Parameter));
			}

			this.ColumnSortIdx = columnSortIdx;
			this.ColumnSortAscending = columnSortAscending;
		}

		public Int32? ColumnSortIdx { get; private set; }

		public bool? ColumnSortAscending { get; private set; }

		/// <summary>
		/// Values come in formula order, so ColumnSortIdx indexes into this list.
		/// </summary>
		public List<string> GetColumnSortValues(ExecuteDataTable executeDt)
		{
			List<string> ret = new List<string>();
			foreach (var formula in columnSortFormulas)
			{
				ret.Add(formula.Evaluate(executeDt, true, false).ToString());
			}

			return ret;
		}
	}
}
