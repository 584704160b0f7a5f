/*
 * Turns a spreadsheet into a DataSet with one DataTable per worksheet, reading either a binary
 * workbook through XlsIO or an Excel XML spreadsheet through XmlDocument. For workbooks, the first
 * row of each used range supplies column names, GetColumnType samples the cells below it for a
 * type, and GetValue keeps only values of that type. For XML, every overload ends in the
 * XmlDocument version: it builds columns from an optional header row, can retype them from the
 * first data row, then parses each cell's text with ColumnType into that column's DataType.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using QuaneVo.Api.Common;
using Syncfusion.XlsIO;

namespace QuaneVo.Api.Data {
    public class ExcelImport {
        /// <summary>
        /// Saves the upload to a new temp file, imports it by path, and deletes the file in the
        /// finally block; an IOException from the delete is swallowed so it cannot replace the
        /// result or the original exception.
        /// </summary>
        public static DataSet ImportExcelXLS(HttpPostedFile file, bool schemaOnly, string tableName) {
            string FileName = Path.GetTempFileName();
            try {
                file.SaveAs(FileName);
                return ImportExcelXLS(FileName, schemaOnly, tableName);
            }
            finally {
                try {
                    File.Delete(FileName);
                }
                catch (IOException) {
                }
            }
        }

        /// <summary>
        /// Skips the column's first cell as the header and then looks at up to maxValuesToCheck
        /// non-empty cells. Any string, or two cells whose Value2 types differ, gives string; an
        /// all-empty column also gives string. For example, two numeric cells of the same runtime
        /// type give that type.
        /// </summary>
        private static Type GetColumnType(IRange ColumnData, int maxValuesToCheck = 5) {
            Type columnType = null;
            bool firstRow = true;
            int valuesChecked = 0;
            foreach (IRange cell in ColumnData.Cells) {
                if (firstRow) {
                    firstRow = false;
                } else {
                    // A cell counts only when both its raw Value2 and its text are non-empty, so
                    // blank cells neither set nor change the type.
                    if (cell.Value2 != null && !string.IsNullOrEmpty(cell.Value)) {
                        valuesChecked++;
                        if (columnType == null) {
                            columnType = cell.Value2.GetType();
                            if (columnType == typeof(string))
                                return columnType;
                        }
                        else if (columnType != cell.Value2.GetType()) {
                            return typeof(string);
                        }
                        if (valuesChecked >= maxValuesToCheck)
                            break;
                    }
                }
            }
            if (columnType == null)
                columnType = typeof(string);
            return columnType;
        }
        /// <summary>
        /// Returns the raw Value2 only when its runtime type matches the column type T; a null cell
        /// or a cell of any other type becomes DBNull.
        /// </summary>
        private static object GetValue(IRange cell, Type T) {
            if (cell.Value2 == null) {
                return DBNull.Value;
            }
            else if (cell.Value2.GetType() == T)
                return cell.Value2;
            else {
                return DBNull.Value;
            }
        }

        /// <summary>
        /// An empty tableName imports every worksheet; otherwise only sheets whose name equals it
        /// exactly. With schemaOnly the tables get columns but no rows.
        /// </summary>
        public static DataSet ImportExcelXLS(string FileName, bool schemaOnly, string tableName) {
            DataSet result = new DataSet();
            Syncfusion.XlsIO.IApplication application = new Syncfusion.XlsIO.ExcelEngine().Excel;
            // FileShare.Read lets other readers open the same file while the workbook is loaded.
            FileStream fileStream = System.IO.File.Open(FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            Syncfusion.XlsIO.IWorkbook workbook = application.Workbooks.Open(fileStream, ExcelOpenType.Automatic);
            foreach (IWorksheet worksheet in workbook.Worksheets) {
                if (string.IsNullOrEmpty(tableName) || worksheet.Name == tableName) {
                    DataTable table = new DataTable(worksheet.Name);
                    foreach (IRange column in worksheet.UsedRange.Columns) {
                        // The column's DisplayText names the column and GetColumnType sets its
                        // type, so each later value must match that type or GetValue turns it into
                        // DBNull.
                        table.Columns.Add(column.DisplayText, GetColumnType(column));
                    }
                    result.Tables.Add(table);
                    if (!schemaOnly) {
                        bool FirstRow = true;
                        int ColumnCount = worksheet.UsedRange.Columns.Length;
                        // The first used row is skipped because it supplied the column names, and
                        // each remaining row fills an array of ColumnCount slots by position.
                        foreach (IRange row in worksheet.UsedRange.Rows) {
                            if (FirstRow) {
                                FirstRow = false;
                            }
                            else {
                                object[] cells = new object[ColumnCount];
                                int cc = 0;
                                foreach (IRange cell in row.Cells) {
                                    cells[cc] = GetValue(cell, table.Columns[cc].DataType);
                                    cc++;
                                }
                                table.Rows.Add(cells);
                            }
                        }
                    }
                }
            }
            fileStream.Close();
            return result;
        }

        public static DataSet ImportExcelXML(HttpPostedFile file, bool hasHeaders, bool autoDetectColumnType, bool schemaOnly) {
            return ImportExcelXML(file.InputStream, hasHeaders, autoDetectColumnType, schemaOnly);
        }

        public static DataSet ImportExcelXML(string fileName, bool hasHeaders, bool autoDetectColumnType, bool schemaOnly) {
            return ImportExcelXML(new FileStream(fileName, FileMode.Open, FileAccess.Read), hasHeaders, autoDetectColumnType, schemaOnly);
        }

        /// <summary>
        /// Prohibiting DTDs and clearing the resolver means a document that declares a DTD fails to
        /// load rather than having it processed, and no external resources are fetched.
        /// </summary>
        public static DataSet ImportExcelXML(Stream inputFileStream, bool hasHeaders, bool autoDetectColumnType, bool schemaOnly) {
            XmlDocument doc = new XmlDocument();
            XmlTextReader reader = new XmlTextReader(inputFileStream);
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.XmlResolver = null;
            doc.Load(reader);
            return ImportExcelXML(doc, hasHeaders, autoDetectColumnType, schemaOnly);
        }

        /// <summary>
        /// Reads every ss:Worksheet, using the Excel spreadsheet namespaces registered below for
        /// the XPath queries.
        /// </summary>
        public static DataSet ImportExcelXML(XmlDocument doc, bool hasHeaders, bool autoDetectColumnType, bool schemaOnly) {
            XmlNamespaceManager man = new XmlNamespaceManager(doc.NameTable);
            man.AddNamespace("o", "urn:schemas-microsoft-com:office:office");
            man.AddNamespace("x", "urn:schemas-microsoft-com:office:excel");
            man.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");

            DataSet theDataSet = new DataSet();

            foreach (XmlNode sheet in doc.DocumentElement.SelectNodes("//ss:Worksheet", man)) {
                DataTable tbl = DataObjectBase.GetNewInvariantCultureDataTable(sheet.Attributes["ss:Name"].Value);
                theDataSet.Tables.Add(tbl);
                XmlNodeList rows = sheet.SelectNodes("ss:Table/ss:Row", man);

                // A worksheet with no rows still adds its table, just with no columns.
                if (rows.Count > 0) {

                    //Columns
                    List<ColumnType> columnTypes = new List<ColumnType>();
                    int startRow = 0;
                    if (hasHeaders) {
                        // Every header column is text-typed at first; later steps can retype it.
                        // When a header cell carries ss:Index, placeholder columns fill the gap:
                        // with one column present and ss:Index="4", Column1 and Column2 are added
                        // before the header's own column.
                        foreach (XmlNode headerCell in rows[0].SelectNodes("ss:Cell", man)) {
                            if (headerCell.Attributes["ss:Index"] != null) {
                                for (int i = tbl.Columns.Count; i < ParseCellIndex(headerCell); i++) {
                                    columnTypes.Add(getDefaultType());
                                    tbl.Columns.Add("Column" + i.ToString(), typeof(string));
                                }
                            }
                            XmlNode col = headerCell.SelectSingleNode("ss:Data", man);
                            columnTypes.Add(new ColumnType(typeof(string)));
                            // A header cell without ss:Data is named "Column" plus its position.
                            tbl.Columns.Add(col != null ? col.InnerText : "Column" + tbl.Columns.Count.ToString(), typeof(string));
                        }
                        startRow++;
                    }

                    // Column types come from the first data row only (rows[startRow]), overriding
                    // the text type that header columns started with and adding typed columns past
                    // the header's width.
                    if (autoDetectColumnType && rows.Count > startRow) {
                        XmlNodeList secondLastRowCells = rows[startRow].SelectNodes("ss:Cell", man);

                        int actualIndex = 0;
                        for (int i = 0; i < secondLastRowCells.Count; i++) {
                            XmlNode cell = secondLastRowCells[i];
                            if (cell.Attributes["ss:Index"] != null) {
                                actualIndex = ParseCellIndex(cell);
                            }
                            // This limit is checked before gap columns are added, so a large
                            // ss:Index cannot make the loop below add more than MaxColumnCount
                            // columns.
                            if (actualIndex >= MaxColumnCount) {
                                throw new FormatException("A worksheet row has more than " + MaxColumnCount + " cells.");
                            }
                            ColumnType cType = getType(cell.SelectSingleNode("ss:Data", man));
                            if (actualIndex >= tbl.Columns.Count) {
                                for (int g = tbl.Columns.Count; g < actualIndex; g++) {
                                    tbl.Columns.Add("Column" + g.ToString(), typeof(string));
                                    columnTypes.Add(getDefaultType());
                                }
                                tbl.Columns.Add("Column" + actualIndex.ToString(), cType.type);
                                columnTypes.Add(cType);
                            }
                            else {
                                tbl.Columns[actualIndex].DataType = cType.type;
                                columnTypes[actualIndex] = cType;
                            }
                            actualIndex++;
                        }
                    }

                    // With both flags set the method returns right after the first worksheet's
                    // columns are built, so later worksheets are not read; schemaOnly without
                    // headers still reads every row.
                    if (schemaOnly & hasHeaders) {
                        return theDataSet;
                    }

                    //Rows
                    for (int rowIndex = startRow; rowIndex < rows.Count; rowIndex++) {
                        DataRow newRow = tbl.NewRow();

                        XmlNodeList cells = rows[rowIndex].SelectNodes("ss:Cell", man);

                        int actualIndex = 0;
                        for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++) {
                            XmlNode cell = cells[cellIndex];

                            // ss:Index moves the position to a later column; cells without it
                            // follow on from the previous one.
                            if (cell.Attributes["ss:Index"] != null) {
                                actualIndex = ParseCellIndex(cell);
                            }
                            if (actualIndex >= MaxColumnCount) {
                                throw new FormatException("A worksheet row has more than " + MaxColumnCount + " cells.");
                            }

                            XmlNode data = cell.SelectSingleNode("ss:Data", man);

                            // Cells beyond the known columns add text-typed columns, including any
                            // placeholders for skipped positions, while the detected type is kept
                            // only in columnTypes.
                            if (actualIndex >= tbl.Columns.Count) {
                                //add additional blank columns to match
                                for (int i = tbl.Columns.Count; i < actualIndex; i++) {
                                    tbl.Columns.Add("Column" + i.ToString(), typeof(string));
                                    columnTypes.Add(getDefaultType());
                                }
                                var cType = getType(cell.SelectSingleNode("ss:Data", man));
                                //add next
                                tbl.Columns.Add("Column" + actualIndex.ToString(), typeof(string));
                                columnTypes.Add(cType);
                            }
                            // A cell without ss:Data leaves the field DBNull; otherwise the text
                            // is parsed for the column type.
                            if (data != null) {
                                // Parsing follows the table column's DataType, so a column created
                                // here as text keeps the raw text.
                                newRow[actualIndex] = new ColumnType(tbl.Columns[actualIndex].DataType).ParseString(data.InnerText);
                            }

                            actualIndex++;
                        }
                        tbl.Rows.Add(newRow);
                    }
                }
            }
            return theDataSet;
        }

        /// <summary>
        /// Pairs a column Type with its lower-cased full name, which ParseString switches on; only
        /// DateTime, decimal and bool are converted, and any other type returns the input
        /// unchanged.
        /// </summary>
        private struct ColumnType {
            public Type type;
            private string name;

            public ColumnType(Type type) {
                this.type = type;
                name = type.ToString().ToLower();
            }

            public object ParseString(string input) {
                // Empty input becomes DBNull instead of a parse failure; text stays empty.
                if (string.IsNullOrEmpty(input) && name != "system.string") {
                    return DBNull.Value;
                }
                switch (name) {
                    case "system.datetime":
                        // Parses with the invariant culture, as the table does.
                        return DateTime.Parse(input, CultureInfo.InvariantCulture);
                    case "system.decimal":
                        return decimal.Parse(input, CultureInfo.InvariantCulture);
                    case "system.boolean":
                        // "1" is true and "0" is false; anything else goes to bool.Parse, so
                        // "True" works but "yes" throws FormatException.
                        return input == "1" || (input != "0" && bool.Parse(input));
                    default:
                        return input;
                }
            }
        }

        private static ColumnType getDefaultType() {
            return new ColumnType(typeof(string));
        }

        // Highest column number of an Excel worksheet.
        private const int MaxColumnCount = 16384;

        /// <summary>
        /// ss:Index is 1-based and this returns the 0-based position, so "3" gives 2; values
        /// outside 1 to MaxColumnCount, or text that is not an integer, throw FormatException.
        /// </summary>
        private static int ParseCellIndex(XmlNode cell) {
            int index = int.Parse(cell.Attributes["ss:Index"].Value);
            if (index < 1 || index > MaxColumnCount) {
                throw new FormatException("ss:Index must be between 1 and " + MaxColumnCount + ".");
            }
            return index - 1;
        }

        /// <summary>
        /// Maps the cell's ss:Type to a column type. Without ss:Type, an empty cell or text that
        /// decimal.TryParse accepts with the current culture gives decimal, so "12.5" gives decimal
        /// and "abc" gives string.
        /// </summary>
        private static ColumnType getType(XmlNode data) {
            string format = null;


            if (data == null || data.Attributes["ss:Type"] == null || data.Attributes["ss:Type"].Value == null) {
                format = "";
            }
            else {
                format = data.Attributes["ss:Type"].Value;
            }
            switch (format) {
                case "DateTime":
                    return new ColumnType(typeof(DateTime));
                case "Boolean":
                    return new ColumnType(typeof(bool));
                case "Number":
                    return new ColumnType(typeof(decimal));
                case "":
                    decimal parsedValue;
                    if (data == null || string.IsNullOrEmpty(data.InnerText) || decimal.TryParse(data.InnerText, out parsedValue)) {
                        return new ColumnType(typeof(decimal));
                    }
                    return new ColumnType(typeof(string));
                default:
                    return new ColumnType(typeof(string));
            }
        }
    }
}
