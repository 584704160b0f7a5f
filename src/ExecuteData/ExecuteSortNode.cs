/*
 * Builds and walks a tree of row file positions grouped by sort values. Each branch holds children
 * keyed by the value of its sort level's formula, in the order those values first appear. Each
 * leaf holds the rows that reached it, together with their column sort values. Process adds one
 * row down the tree, Serialize and DeSerialize store and rebuild it depth first in the same order,
 * and Reset followed by GetNext returns file positions one by one, walking each level's children
 * left to right or right to left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.ExecuteData
{
	public abstract class ExecuteSortNode
	{
		protected ExecuteSortBranch parent;
		protected string value;

		public abstract void Process(ExecuteDataTable executeDt);
		public abstract Int64 GetNext();
		public abstract void Reset(Int64 filePos);
		public abstract void Reset();
		public abstract bool Holds(Int64 filePos);
		protected abstract void Deserialize(BinaryReader reader, ExecuteSortLevel sort);

		public ExecuteSortNode(ExecuteSortBranch parent, string value)
		{
			this.value = value;
			this.parent = parent;
			// The span starts at the extremes so the first Min and Max take the first row's
			// position.
			StartFilePos = Int64.MaxValue;
			EndFilePos = Int64.MinValue;
		}

		public string Value
		{
			get
			{
				return this.value;
			}
			set
			{
				this.value = value;
			}
		}

		public Int64 StartFilePos { get; set; }
		public Int64 EndFilePos { get; set; }

		/// <summary>
		/// Writes a type tag first. ROOT, written when value is null, carries no branch or leaf
		/// mark, so DeSerialize chooses the node type from the sort level; subclasses then append
		/// their children or rows.
		/// </summary>
		public virtual void Serialize(BinaryWriter writer)
		{
			if (value == null)
			{
				writer.Write("ROOT");
			}
			else
			{
				if (this is ExecuteSortBranch)
				{
					writer.Write("NODE");
					writer.Write(value);
				}
				else
				{
					writer.Write("LEAF");
					writer.Write(value);
				}
			}
		}

		public static ExecuteSortNode DeSerialize(BinaryReader reader, ExecuteSortLevel sort, ExecuteSortBranch parent)
		{
			ExecuteSortNode node;

			string nodeType = reader.ReadString();
			if (nodeType == "ROOT")
			{
				// For a root, the level type decides: a sort level gives a branch, anything else
				// gives a leaf over the column level.
				if (sort is ExecuteSortSortLevel)
				{
					node = new ExecuteSortBranch(null, parent, null);
				}
				else
				{
					node = new ExecuteSortLeaf(sort as ExecuteSortColumnLevel, parent, null);
				}
			}
			else if (nodeType == "NODE")
			{
				node = new ExecuteSortBranch(sort as ExecuteSortSortLevel, parent, reader.ReadString());
			}
			else
			{
				node = new ExecuteSortLeaf(sort as ExecuteSortColumnLevel, parent, reader.ReadString());
			}

			// Reads the children or rows; the subclass throws when the level does not fit its node
			// type.
			node.Deserialize(reader, sort);

			return node;
		}
	}

	public class ExecuteSortBranch : ExecuteSortNode
	{
		protected ExecuteSortSortLevel sort;
		/// <summary>
		/// order keeps children in first-seen order for iteration, and nodes finds a child by its
		/// value.
		/// </summary>
		private List<ExecuteSortNode> order = new List<ExecuteSortNode>();
		private Dictionary<string, ExecuteSortNode> nodes = new Dictionary<string, ExecuteSortNode>();
		private int currIndex = new Int32();

		public ExecuteSortBranch(ExecuteSortSortLevel sort, ExecuteSortBranch parent, string value) : base(parent, value)
		{
			this.sort = sort;
		}

		public List<ExecuteSortNode> Node
		{
			get
			{
				return this.order;
			}
			set
			{
				this.order = value;
			}
		}

		/// <summary>
		/// Widens this branch's span to include the row, then routes the row into the child for its
		/// sort value, creating that child on first sight.
		/// </summary>
		public override void Process(ExecuteDataTable executeDt)
		{
			StartFilePos = Math.Min(StartFilePos, executeDt.ActualFilePos);
			EndFilePos = Math.Max(EndFilePos, executeDt.ActualFilePos);

			string value = sort.GetValue(executeDt);
			ExecuteSortNode node;
			if (!nodes.TryGetValue(value, out node))
			{
				node = sort.NewNode(this, value);
				nodes.Add(value, node);
				order.Add(node);
			}
			node.Process(executeDt);
		}

		public override void Reset()
		{
			for (int i = 0; i < order.Count; i++)
			{
				order[i].Reset();
			}
			// Starts at the first child when walking left to right, otherwise at the last.
			currIndex = (sort.LeftToRight ? 0 : order.Count - 1);
		}

		public override bool Holds(Int64 filePos)
		{
			return order.Exists(node => node.Holds(filePos));
		}

		public override void Reset(Int64 filePos)
		{
			// A filePos of 0 means the start of the walk: StartFilePos when going left to right,
			// EndFilePos otherwise. The 0 is passed down so each child picks its own start.
			Int64 findFilePos = filePos != 0 ? filePos : sort.LeftToRight ? StartFilePos : EndFilePos;
			for (int i = 0; i < order.Count; i++)
			{
				// Spans of children overlap when their rows interleave in the file, so the child
				// must also hold the row itself.
				if (order[i].StartFilePos <= findFilePos && findFilePos <= order[i].EndFilePos && order[i].Holds(findFilePos))
				{
					order[i].Reset(filePos);
					if (sort.LeftToRight)
					{
						// Children between the found one and the old index are reset so that
						// walking over them starts fresh. If no child holds the position, nothing
						// changes.
						for (int j = i + 1; j <= currIndex && j < order.Count; j++)
						{
							order[j].Reset();
						}
					}
					else
					{
						for (int j = i - 1; j >= currIndex && j >= 0; j--)
						{
							order[j].Reset();
						}
					}
					currIndex = i;
					break;
				}
			}

		}

		/// <summary>
		/// Asks the current child for a position; a negative answer means that child is exhausted,
		/// so the index moves on. Example: with children A and B walked left to right and A done,
		/// it returns B's first row; past either end it returns -1.
		/// </summary>
		public override Int64 GetNext()
		{
			while (true)
			{
				if (currIndex < 0 || currIndex > order.Count - 1)
				{
					return -1;
				}
				Int64 next = order[currIndex].GetNext();
				if (next >= 0)
				{
					return next;
				}

				if (sort.LeftToRight)
				{
					currIndex++;
				}
				else
				{
					currIndex--;
				}
			}
		}

		public override void Serialize(BinaryWriter writer)
		{
			base.Serialize(writer);
			// Layout: tag and value, then the child count, then each child in order.
			writer.Write(order.Count);
			foreach (var child in order)
			{
				child.Serialize(writer);
			}
		}

		protected override void Deserialize(BinaryReader reader, ExecuteSortLevel sort)
		{
			if (!(sort is ExecuteSortSortLevel))
			{
				throw new Exception("Unexpected sort level: " + sort);
			}
			this.sort = sort as ExecuteSortSortLevel;
			int count = reader.ReadInt32();

			for (int i = 0; i < count; i++)
			{
				// Children are read with the next level, and this branch's span is rebuilt from
				// theirs.
				ExecuteSortNode node = DeSerialize(reader, this.sort.NextSort, this);
				StartFilePos = Math.Min(StartFilePos, node.StartFilePos);
				EndFilePos = Math.Max(EndFilePos, node.EndFilePos);

				order.Add(node);
			}
			currIndex = this.sort.LeftToRight ? 0 : order.Count - 1;
		}
	}

	public class ExecuteSortLeaf : ExecuteSortNode
	{
		private class RowData
		{
			public Int64 FilePos;
			public List<string> ColSortValues = new List<string>();
		}

		ExecuteSortColumnLevel columnSortLevel;
		List<RowData> rowDatas = new List<RowData>();
		/// <summary>
		/// -1 means before the first row, so the first GetNext returns index 0.
		/// </summary>
		int currPos = -1;

		public ExecuteSortLeaf(ExecuteSortColumnLevel columnSortLevel, ExecuteSortBranch parent, string value) : base(parent, value)
		{
			this.columnSortLevel = columnSortLevel;
		}

		public override void Process(ExecuteDataTable executeDt)
		{
			StartFilePos = Math.Min(StartFilePos, executeDt.ActualFilePos);
			EndFilePos = Math.Max(EndFilePos, executeDt.ActualFilePos);

			rowDatas.Add(new RowData()
			{
				FilePos = executeDt.ActualFilePos,
				ColSortValues = columnSortLevel.GetColumnSortValues(executeDt)
			});
		}

		public override void Reset()
		{
			currPos = -1;
		}

		public override bool Holds(Int64 filePos)
		{
			return rowDatas.Exists(data => data.FilePos == filePos);
		}

		public override void Reset(Int64 filePos)
		{
			// Sets currPos one before the row whose position equals findFilePos, so GetNext
			// returns that row next. A filePos of 0 targets StartFilePos, the lowest position
			// held; if no row has the position, currPos stays as it is.
			Int64 findFilePos = filePos != 0 ? filePos : StartFilePos;
			for (int i = 0; i < rowDatas.Count; i++)
			{
				if (rowDatas[i].FilePos <= findFilePos && findFilePos <= rowDatas[i].FilePos)
				{
					currPos = i - 1;
					break;
				}
			}
		}

		public override Int64 GetNext()
		{
			if (++currPos > rowDatas.Count - 1)
			{
				return -1;
			}
			return rowDatas[currPos].FilePos;
		}

		public override void Serialize(BinaryWriter writer)
		{
			base.Serialize(writer);

			// Layout per row: value count, each value, then FilePos, in the order Deserialize
			// reads them.
			writer.Write(rowDatas.Count);
			foreach (var data in rowDatas)
			{
				writer.Write(data.ColSortValues.Count);

				foreach (var value in data.ColSortValues)
				{
					writer.Write(value);
				}
				writer.Write(data.FilePos);
			}
		}

		private class RowDataColumnComparer : IComparer<RowData>
		{
			private int colSortIndex;
			private int colSortAscMult;

			public RowDataColumnComparer(int colSortIndex, bool isAscending)
			{
				this.colSortIndex = colSortIndex;
				// The multiplier flips every comparison for descending order.
				this.colSortAscMult = isAscending ? 1 : -1;
			}

			public int Compare(RowData x, RowData y)
			{
				return colSortAscMult * Utilities.Compare(x.ColSortValues[colSortIndex], y.ColSortValues[colSortIndex]);
			}
		}

		protected override void Deserialize(BinaryReader reader, ExecuteSortLevel sort)
		{
			if (!(sort is ExecuteSortColumnLevel))
			{
				throw new Exception("Unexpected sort level: " + sort);
			}
			ExecuteSortColumnLevel sortLevel = sort as ExecuteSortColumnLevel;

			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				RowData data = new RowData();

				int count2 = reader.ReadInt32();
				for (int j = 0; j < count2; j++)
				{
					data.ColSortValues.Add(reader.ReadString());
				}
				data.FilePos = reader.ReadInt64();
				StartFilePos = Math.Min(StartFilePos, data.FilePos);
				EndFilePos = Math.Max(EndFilePos, data.FilePos);

				// With a column sort index, rows are inserted by binary search so the list stays
				// ordered by that column, and ColumnSortAscending must then hold a value. Example:
				// ascending values b, a, c go in at 0, 0 and 2, giving a, b, c. Without an index,
				// rows keep their stream order.
				if (sortLevel.ColumnSortIdx.HasValue)
				{
					int index = rowDatas.BinarySearch(data, new RowDataColumnComparer(sortLevel.ColumnSortIdx.Value, sortLevel.ColumnSortAscending.Value));
					if (index < 0)
					{
						index = ~index;
					}
					rowDatas.Insert(index, data);
				}
				else
				{
					rowDatas.Add(data);
				}
			}
		}
	}
}
