/*
 * Holds a list of shade colour strings and moves it to and from a single |~|-delimited string and
 * child rows of a DataSet table, keeping list order both ways.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// A collection of colors, one for each shading row, 
    /// for display widgets that support shading.
    /// </summary>
    public class ReportShadeColorCollection : List<string>
    {
        public string DelimitedString
        {
            get
            {
                StringBuilder sb = new StringBuilder("");
                foreach (string shadeColor in this)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append("|~|");
                    }
                    sb.Append(shadeColor);
                }
                return sb.ToString();
            }
            // Setting replaces the whole list; null or empty gives an empty list, and A|~|B gives
            // two entries.
            set
            {
                Clear();
                if (!String.IsNullOrEmpty(value))
                {
                    string[] colorArray = Utilities.SplitString(value, "|~|");
                    foreach (string shade in colorArray)
                    {
                        Add(shade);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one row per colour to the named table, stores the colour in the column named table
        /// plus _Text, and links the row to dr as parent; Load reads the same column back.
        /// </summary>
        public void Save(DataSet ds, string table, DataRow dr)
        {
            DataTable dt = ds.Tables[table];

            foreach (string shadeColor in this)
            {
                DataRow newRow = dt.NewRow();
                newRow[table + "_Text"] = shadeColor;
                newRow.SetParentRow(dr);
                dt.Rows.Add(newRow);
                newRow.SetParentRow(dr);
            }
        }

        public static ReportShadeColorCollection Load(string table, DataRow[] dr)
        {
            ReportShadeColorCollection shades = new ReportShadeColorCollection();
            foreach (DataRow row in dr)
            {
                shades.Add(row[table + "_Text"].ToString());
            }
            return shades;
        }
    }
}
