/*
 * Writes DataTables to a delimited text file and reads them back row by row. WriteData writes a
 * header line of name|^|type pairs followed by the row count, then one line per row with each
 * value ended by |~| and DBNull written as the NullValue marker. The constructor rebuilds an empty
 * DataTable schema from that header and keeps a ring of three DataInfo buffers for the previous,
 * current and next rows. ReadNext advances the ring, reading lines in file order or in the order
 * given by sorts, and skips lines the filters reject. The GetValue family picks one buffer
 * according to the move flags, aggTruePrevious and whether ReadNext is running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using QuaneVo.Api.CloudStorage;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using DataColumn = System.Data.DataColumn;

namespace QuaneVo.Api.ExecuteData
{
  public class ExecuteDataTable : ICellVariableValueProvider
  {
// ReSharper disable once InconsistentNaming
    const string NullValue = "!nu!";

    public enum RowLoc
    {
      Current,
      Previous,
      Next
    }

    public enum ExecuteDataMode
    {
      Standard,
      TopN,
      Resume
    }

    public class DataPosition
    {
      public int curPos;
      public int prevPos;
    }

    private bool eof;
    /// <summary>
    /// Row count from the header line; it counts written rows, not rows that pass the filters.
    /// </summary>
    private int rowCnt;

    private DataTable dt;
	  /// <summary>
	  /// One buffered row: its split values, the reader position recorded after reading it, and its
	  /// ring neighbours.
	  /// </summary>
	  public class DataInfo
	  {
		  public DataInfo()
		  {
			  Reset();
		  }
		  public String[] data;
		  public long filePosition;
		  public DataInfo next;
		  public DataInfo prev;
		  public bool used;

		  public void Reset()
		  {
			  filePosition = 0;
			  used = false;
		  }

		  /// <summary>
		  /// An unused buffer reports no data even though its array is kept; Reset clears only the
		  /// flag and the position.
		  /// </summary>
		  public string[] Data { get { return used ? data : null; } }

		  /// <summary>
		  /// The array reference is shared, not copied.
		  /// </summary>
		  public void CopyFrom(DataInfo di)
		  {
			  data = di.data;
			  filePosition = di.filePosition;
			  used = di.used;
		  }
	  }

    private DataInfo dataInfoCurrent;

    private FileReader fileReader;

	  /// <summary>
	  /// True while ReadNext is loading a row, so sorts.Process, the filters and CopyDataTo see the
	  /// incoming next buffer as the current row.
	  /// </summary>
	  private bool useNextForGetValue;

	  /// <summary>
	  /// Set by MoveNext or MovePrevious and cleared only by ResetMove; movePrev wins when both are
	  /// set.
	  /// </summary>
	  private bool moveNext;
	  private bool movePrev;

	  private bool isRewrite;

	  /// <summary>
	  /// When set through SetTruePrevious, previous-row lookups read this buffer instead of the
	  /// ring.
	  /// </summary>
	  private DataInfo aggTruePrevious;

	  private ExecuteFilters filters;
	  private ExecuteSorts sorts;

	  private wrExportType exportType;

    /// <summary>
    /// Fetches the file from cloud storage unless running as the scheduler service, then parses the
    /// header. Example: "Amount|^|System.Decimal|~|Name|^|System.String|~|42" splits on |~| into
    /// two column entries and "42", so the loop stops one element short and rowCnt becomes 42.
    /// </summary>
    public ExecuteDataTable(PageInfo pageInfo, string fn, ExecuteFilters filters, ExecuteSorts sorts, bool isRewrite = false)
    {
	    this.filters = filters;
	    this.sorts = sorts;
      this.isRewrite = isRewrite;
      exportType = pageInfo.Report.ExecExportType;
      if (!PageInfo.IsSchedulerService)
      {
        CloudStorageBase.RetrieveTempFile(pageInfo, fn, CloudStoragePathType.None, false);
      }
      fileReader = new FileReader(fn);
      dt = new DataTable();
      // First line stores the data types of each column
      String[] strArray = Utilities.SplitString(fileReader.ReadNext(), "|~|");
	    for (var i = 0; i < strArray.Length - 1; i++)
      {
        String[] strA = Utilities.SplitString(strArray[i], "|^|");
        Type t = Type.GetType(strA[1]);
        // A type name that Type.GetType cannot resolve is mapped through EntityColumn, using only
        // the part after its last dot.
        if (t == null)
        {
          String[] x = Utilities.SplitString(strA[1], ".");
          t = EntityColumn.GetColumnDataType(EntityColumn.GetDataType(x[x.Length - 1]));
          Logger.Instance("Lanvalin Logger").InfoFormat("Unrecognized data type '{0}' encountered.  Using '{1}' instead.", strA[1], t.ToString());
        }
			  dt.Columns.Add(strA[0], t);
      }
      rowCnt = int.Parse(strArray[strArray.Length - 1]);

      // Links d1 to d2 to d3 and back to d1 as next, with prev in reverse, so advancing only moves
      // a reference.
      var d1 = new DataInfo();
      var d2 = new DataInfo();
      var d3 = new DataInfo();
      SetLinks(d1, d3, d2);
      SetLinks(d2, d1, d3);
      SetLinks(d3, d2, d1);
      // After the constructor's ReadNext, dataInfoCurrent is d2 with no data, and the first
      // accepted row sits in d3 as next; the following ReadNext makes it current.
      dataInfoCurrent = d1;
      // first call to readnext, fast forwards to first row:
      ReadNext();
    }

    private void SetLinks(DataInfo current, DataInfo prev, DataInfo next)
    {
      current.prev = prev;
      current.next = next;
    }

    public DataTable InternalDataTable
		{
			get { return dt; }
		}

		public int RowCnt
    {
      get { return rowCnt; }
    }

    /// <summary>
    /// DBNull becomes nullValue. With treatAsDateTime, DateTimeOffset values always get "yyyy-MM-dd
    /// HH:mm:ss.fff". DateTime values get that format, or "yyyy-MM-dd" in a Date column. Other
    /// values are reformatted the same way only if DateTime.TryParse accepts their text.
    /// </summary>
    public static string ExecuteDataObjectToString(Object obj, bool treatAsDateTime, int columnType, string nullValue = null)
    {
      if (obj == DBNull.Value)
      {
        return nullValue;
      }

      if (treatAsDateTime)
      {
        if (obj.GetType() == typeof(DateTimeOffset))
        {
          return ((DateTimeOffset)obj).ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        DateTime dt;
        if (obj.GetType() == typeof(DateTime))
        {
          return columnType == Constants.DataType.Date ? ((DateTime)obj).ToString("yyyy-MM-dd") : ((DateTime)obj).ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
        else if (DateTime.TryParse(obj.ToString(), out dt))
        {
          return columnType == Constants.DataType.Date ? dt.ToString("yyyy-MM-dd") : dt.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
        else
        {
          return obj.ToString();
        }
      }
      else
      {
        return obj.ToString();
      }
    }

    /// <summary>
    /// Resets the buffers and sorts, repositions the reader and refills the ring. Position 0 first
    /// skips the header line and then makes two ReadNext calls; other positions make three. Returns
    /// false only when the first call fails, which happens when the header count is zero.
    /// </summary>
    public bool Read(long filePosition)
    {
      ResetDataInfo();
      sorts.Reset(filePosition);
      fileReader.FilePosition = filePosition;
      eof = false; // we must reset this because we could be reading forward in time and this could have been eof
      if (filePosition == 0) fileReader.ReadNext(); // when reading the beginning of the file, skip over the column headings

      // do ReadNext to fast forward to this current row:
      if (ReadNext()) // could return false if this is the last row
      {
        // do ReadNext again so data is available for row:
        if (ReadNext()) // could return false if this is the last row
        {
          if (filePosition > 0) ReadNext(); // but we don't want to do this if reading the first row
        }
        else
        {
          return true; // only 1 row exists
        }
      }
      else
      {
        return false; // read is on last row
      }

      return true;
    }

    /// <summary>
    /// Calls ReadNext rowNum times, stopping early when it returns false, and reports whether eof
    /// was avoided. A rowNum outside 0 to rowCnt returns false at once.
    /// </summary>
    public bool FastForward(int rowNum)
    {
      // This function is to fast forward to a specific Row in the execute data without any of the enumeration of the subtotals or grand totals
      // This function only works when traversing the data forward, never backwards.  

      if (rowNum < 0 || rowNum > rowCnt)
      {
        return false;
      }

      for (int ii = 0; ii < rowNum; ii++)
      {
        if (!ReadNext())
        {
          break;
        }
      }

      if (eof)
      {
        return false;
      }
      else
      {
        return true;
      }
    }

    /// <summary>
    /// Each call moves the ring one step and loads the next accepted line into the new next buffer.
    /// At the end of the data it marks next unused, sets eof, lets the filters finalize, and still
    /// returns true when the header count is nonzero, because the last loaded row has just become
    /// current. Later calls clear all buffers and return false. Any exception disposes the reader,
    /// which also saves sorts, before rethrowing.
    /// </summary>
    public bool ReadNext()
		{
			try
			{
				if (eof)
				{
					ResetDataInfo();
					return false;
				}
				// The old next becomes current, the old current becomes prev, and the old prev
				// buffer is reused as next.
				dataInfoCurrent = dataInfoCurrent.next;
				useNextForGetValue = true;
				while (true)
				{
					string data;
					if (sorts.UseGet && !isRewrite)
					{
						var filePos = sorts.GetNext();
						// A position of -1 from sorts means no rows remain in sorted order.
						if (filePos != -1)
						{
							fileReader.FilePosition = filePos;
							data = fileReader.ReadNext();
						}
						else
						{
							data = null;
						}
					}
					else
					{
						data = fileReader.ReadNext();
					}

					if (data == null)
					{
						dataInfoCurrent.next.used = false;
						eof = true;
						useNextForGetValue = false;
						filters.Finalize(this);
						return RowCnt > 0;
					}
					dataInfoCurrent.next.data = Utilities.SplitString(data, "|~|");
					dataInfoCurrent.next.filePosition = fileReader.FilePosition;
					dataInfoCurrent.next.used = true;

					sorts.Process(this);

					if (filters.Filter(this, fileReader.FilePosition))
					{
						break;
					}
					// A rejected line's buffer is cleared and then refilled from the following
					// line.
					dataInfoCurrent.next.Reset();
				}
				useNextForGetValue = false;
			}
			catch (Exception)
			{
				Dispose();
				throw;
			}
			return true;
    }

    private void ResetDataInfo()
    {
      dataInfoCurrent.Reset();
      dataInfoCurrent.prev.Reset();
      dataInfoCurrent.next.Reset();
    }

		public long ActualFilePos
    {
			get { return fileReader.FilePosition; }
    }

    public long RowId
    {
      // Returns the reader position stored with the previous buffer.
      get { return dataInfoCurrent.prev.filePosition; }
    }

    public bool ContainsColumn(String name)
    {
      return dt.Columns.Contains(name);
    }

    public bool HasCurrentRow
    {
      get
      {
        // During ReadNext, the current row is the one being loaded.
        var dataInfo = !useNextForGetValue ? dataInfoCurrent : dataInfoCurrent.next;
        return dataInfo.Data != null;
      }
    }

    public bool HasPreviousRow
    {
      get
      {
				// aggTruePrevious overrides the ring. During ReadNext the previous row is
				// dataInfoCurrent, one step behind the row being loaded.
				return aggTruePrevious == null ? (!useNextForGetValue ? dataInfoCurrent.prev.Data != null : dataInfoCurrent.Data != null) : aggTruePrevious.Data != null;
      }
    }

    public bool HasNextRow
    {
      get
      {
        return dataInfoCurrent.next.Data != null;
      }
    }

	  public String GetValue(String columnName, RowLoc rowLoc)
	  {
		  // Returns null for an unknown column, a zero header count or a missing row. Otherwise it
		  // delegates, so the move flags can still redirect a Current request.
		  if (!ContainsColumn(columnName) || rowCnt == 0)
		  {
			  return null;
		  }
      switch (rowLoc)
      {
        case RowLoc.Current:
          if (!HasCurrentRow)
          {
            return null;
          }
          return GetCurrentValue(columnName);

        case RowLoc.Previous:
          if (!HasPreviousRow)
          {
            return null;
          }
          return GetPreviousValue(columnName);

        case RowLoc.Next:
          if (!HasNextRow)
          {
            return null;
          }
          return GetNextValue(columnName);

        default:
          throw new Exception("ExecuteDataTable.GetValue: Invalid rowLoc: " + rowLoc.ToString());
      }
    }

    public String GetValue(CellVariable variable, bool convertNullToBlank = true)
	  {
	    if (movePrev)
	    {
        // The variable name loses its first and last characters, so "[Amount]" reads column
        // Amount; a name shorter than two characters makes Substring throw.
        return GetPreviousValue(variable.Name.Substring(1, variable.Name.Length - 2), convertNullToBlank);
      }
      else if (useNextForGetValue || moveNext)
      {
		    return GetNextValue(variable.Name.Substring(1, variable.Name.Length - 2), convertNullToBlank);
      }
	    else
	    {
        return GetCurrentValue(variable.Name.Substring(1, variable.Name.Length - 2), convertNullToBlank);
	    }
	  }

    public String GetCurrentValue(String columnName, bool convertNullToBlank = true)
	  {
      if (movePrev)
      {
        return GetPreviousValue(columnName, convertNullToBlank);
      }
      else if (useNextForGetValue || moveNext)
      {
        return GetNextValue(columnName, convertNullToBlank);
      }
	    return GetValue(dataInfoCurrent, columnName, convertNullToBlank);
	  }

    public String GetPreviousValue(String columnName, bool convertNullToBlank = true)
    {
      // Precedence is aggTruePrevious, then the current buffer while ReadNext is running, else the
      // prev buffer.
      if (aggTruePrevious != null)
      {
        return GetValue(aggTruePrevious, columnName, convertNullToBlank);
      }
      else if (useNextForGetValue) // this just means that we're in an agg so we need to look at the row that was previously seen by cells
      {
        return GetValue(dataInfoCurrent, columnName, convertNullToBlank); 
      }
      else
      {
        return GetValue(dataInfoCurrent.prev, columnName, convertNullToBlank);
      }
    }

    public String GetNextValue(String columnName, bool convertNullToBlank = true)
    {
      return GetValue(dataInfoCurrent.next, columnName, convertNullToBlank);
    }

    private String GetValue(DataInfo dataInfo, String columnName, bool convertNullToBlank)
		{
			// Unknown columns throw here, while the public GetValue with a RowLoc returns null for
			// them.
			int i = dt.Columns.IndexOf(columnName);
			if (i == -1)
			{
				throw new Exception("Column: [" + columnName + "] not found in DataSet");
			}
      // Unused buffers, zero-row files and rows shorter than the schema give blank or null.
      if (dataInfo.Data == null || rowCnt == 0 || dataInfo.data.Length <= i)
      {
        return (convertNullToBlank) ? "" : null;
      }
      if (dataInfo.data[i] == NullValue)
      {
        // Etl exports get the marker itself back; other exports get blank or null.
        return (exportType == wrExportType.Etl) ? NullValue : (convertNullToBlank ? "" : null);
      }
      return dataInfo.data[i];
    }

    public void MoveNext()
    {
      moveNext = true;
    }

    public void MovePrevious()
    {
      movePrev = true;
    }

    public void ResetMove()
    {
      moveNext = false;
      movePrev = false;
    }

    public void SetTruePrevious(DataInfo info)
    {
      aggTruePrevious = info;
    }

    public void CopyDataTo(DataInfo info)
    {
      // Copies the next buffer, which is the row being loaded while inside ReadNext; the value
      // array is shared.
      info.CopyFrom(dataInfoCurrent.next);
    }

    /// <summary>
    /// Closes the reader and saves sorts; ReadNext calls this on any failure.
    /// </summary>
    public void Dispose()
    {
      if (fileReader != null)
      {
        fileReader.Dispose();
      }
      if (sorts != null)
      {
        sorts.Save();
      }
    }

    /// <summary>
    /// Writes dt to fn, replacing the file. In Resume mode the old file is first copied aside. The
    /// new header carries dt's columns and a count of dt's rows plus the old count: 120 old and 30
    /// new rows give 150, and an unreadable old count is taken as 0. The old data lines follow,
    /// then dt's rows. With a non-empty dataRowIndexList only the listed rows are written, in list
    /// order.
    /// </summary>
    public static void WriteData(PageInfo pageInfo, DataTable dt, String fn, List<int> dataRowIndexList = null, ExecuteDataMode EDMode = ExecuteDataMode.Standard)
    {
      string tempFileName = fn + ".resumecopy";

      if (EDMode == ExecuteDataMode.Resume)
      {
        // File.Copy without the overwrite argument throws if a ".resumecopy" file is left over
        // from an earlier run.
        System.IO.File.Copy(fn, tempFileName);
      }

      var writer = System.IO.File.CreateText(fn);
      // FileReader counts rows with CRLF endings, whatever the platform's own line ending.
      writer.NewLine = "\r\n";
      try
      {
        StringBuilder sb = new StringBuilder("");
        // Columns not found among the report's entity columns keep false and 0, so their values
        // are written with plain ToString.
        var isColumnDate = new bool[dt.Columns.Count];
        var columnTypes = new int[dt.Columns.Count];
        int headerCount = 0;
        // First add types to the line so that we can know the data types even when there are no rows in the file.
        foreach (DataColumn dc in dt.Columns)
        {
          sb.Append(dc.ColumnName);
          sb.Append("|^|");
          sb.Append(dc.DataType.FullName);
          sb.Append("|~|");

          if (pageInfo.Report.Entities.EntityColumns.GetColumn(dc.ColumnName) != null)
          {
            var formatDataType = pageInfo.Report.Entities.EntityColumns.GetColumn(dc.ColumnName).FormatDataType;
            isColumnDate[dt.Columns[dc.ColumnName].Ordinal] = formatDataType == Constants.DataType.DateTime || formatDataType == Constants.DataType.Date;
            columnTypes[dt.Columns[dc.ColumnName].Ordinal] = formatDataType;
          }
        }

		  if (EDMode == ExecuteDataMode.Resume)
		  {
			  System.IO.StreamReader tmpReader = new System.IO.StreamReader(tempFileName);

			  String tmpLine;
			  bool firstline = true;
			  while ((tmpLine = tmpReader.ReadLine()) != null)
				  //read the old file line by line
			  {
				  if (firstline)
				  {
					  firstline = false;
					  String[] splits = Utilities.SplitString(tmpLine, "|~|");
					  if (splits.Length > 0)
					  {
						  if (!int.TryParse(splits[splits.Length - 1], out headerCount))
						  {
							  headerCount = 0;
						  }
					  }

					  sb.Append((dt.Rows.Count + headerCount).ToString());
					  writer.WriteLine(sb.ToString());
				  }
				  else
				  {
					  writer.WriteLine(tmpLine); //write out the old records from the temp file
				  }
			  }
			  tmpReader.Close();
			  System.IO.File.Delete(tempFileName); //clean up temp files.
		  }
		  else
		  {
			  sb.Append(dt.Rows.Count.ToString());
			  writer.WriteLine(sb.ToString());
		  }

        if (dataRowIndexList != null && dataRowIndexList.Count > 0)
        {
// ReSharper disable once RedundantForeachBrackets
          foreach (var rowIndex in dataRowIndexList)
          {
            WriteDataRow(dt, dt.Rows[rowIndex], isColumnDate, writer, columnTypes);
          }
        }
        else
        {
					foreach (DataRow dr in dt.Rows)
					{
						WriteDataRow(dt, dr, isColumnDate, writer, columnTypes);
					}
        }
      }
      finally
      {
        writer.Flush();
        writer.Close();
      }
	    // The finished file is stored back to cloud storage unless running as the scheduler
	    // service.
	    if (!PageInfo.IsSchedulerService)
	    {
		    CloudStorageBase.StoreTempFile(pageInfo, fn, CloudStoragePathType.None);
	    }
    }

	  /// <summary>
	  /// Every value, the last included, is followed by |~|. Byte arrays are written as Base64 and
	  /// DBNull as the NullValue marker, and each value passes through CorrectNewLineInData.
	  /// </summary>
	  public static void WriteDataRow(DataTable dt, DataRow dr, bool[] isColumnDate, System.IO.StreamWriter writer, int[] columnTypes)
	  {
		  for (int c = 0; c < dt.Columns.Count; c++)
		  {
			  if (dr[c].GetType() == typeof(byte[]))
			  {
				  writer.Write(Utilities.CorrectNewLineInData(Base64Encoding.Encode((byte[])dr[c])));
			  }
			  else
			  {
				  writer.Write(
					  Utilities.CorrectNewLineInData(ExecuteDataObjectToString(dr[c], isColumnDate[c], columnTypes[c], NullValue)));
			  }
         
			  writer.Write("|~|");
		  }
		  writer.WriteLine();
	  }
  }
}
