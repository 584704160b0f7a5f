using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;


namespace QuaneVo.Api.Reports
{
	/// <summary> A collection that stores QuaneVo.Api.Reports.JoinColumn objects.</summary>
    public class JoinColumnCollection : List<JoinColumn>
    {
        private PageInfo pageInfo => PageInfoCache.GetPageInfo(true);

        /// <summary> Creates a new instance of the QuaneVo.Api.Reports.JoinColumnCollection class.</summary>
        /// <remarks>
        /// This class has no constructor with a pageInfo arg, so this
        /// constructor is an overload that forces a compiler error if
        /// pageInfo is not omitted, effectively deprecating this constructor.
        /// </remarks>
        [Obsolete("PageInfo is no longer required", false)]
        public JoinColumnCollection(PageInfo pageInfo)
		{

		}

        public JoinColumnCollection()
        {

        }
       
        /// <summary>
        /// Adds a QuaneVo.Api.Reports.JoinColumn object to the JoinColumnCollection.
        /// </summary>
        /// <param name="joinColumn">A QuaneVo.Api.Reports.JoinColumn object to add.</param>
		public void Add(JoinColumn joinColumn)
		{
            base.Add(joinColumn);
		}

        /// <summary>
        /// Adds the specified column names to the JoinColumnCollection.
        /// </summary>
        /// <param name="fromColumn">A valid QuaneVo.Api.Reports.EntityColumn name.</param>
        /// <param name="toColumn">A valid QuaneVo.Api.Reports.EntityColumn name.</param>
		public void Add(KeyColumn fromColumn, KeyColumn toColumn)
		{
            Add(new JoinColumn(fromColumn, toColumn));
		}

        /// <summary>
        /// Adds a set of column names to the JoinColumnCollection.
        /// </summary>
		public void Add(string fromEntityName, string fromKeyName, string toEntityName, string toKeyName)
		{
            Add(new JoinColumn(new KeyColumn(fromEntityName, fromKeyName, JoinExpressionType.Column), new KeyColumn(toEntityName, toKeyName, JoinExpressionType.Column)));
        }

        /// <summary>
        /// Adds a set of column names to the JoinColumnCollection.
        /// </summary>
        /// <remarks>
        /// This version of Add is used to add a column that is either a column or an expression.
        /// </remarks>
        public JoinColumn Add(JoinExpressionType expressionType, string fromEntity, string fromColumn, JoinComparison comparison, 
            JoinExpressionType toType, string toEntity, string toColumn, JoinConjunction conjunction, int level)
        {
		    JoinColumn joinColumn = new JoinColumn(new KeyColumn(fromEntity, fromColumn, expressionType), comparison, new KeyColumn(toEntity, toColumn, toType) ,conjunction, level);
            Add(joinColumn);
		    return joinColumn;
        }

		/// <summary>
		/// Determines whether the QuaneVo.Api.Reports.JoinColumnCollection contains a specific QuaneVo.Api.Reports.JoinColumn value.
		/// </summary>
		/// <param name="joinColumn">The QuaneVo.Api.Reports.JoinColumn object to locate in the QuaneVo.Api.Reports.JoinColumnCollection</param> 
        /// <returns>true If the collection contains an element with the specified Id; otherwise,false.</returns> 
		public bool Contains(JoinColumn joinColumn)
		{
			foreach (JoinColumn TempJoinColumnCol in this)
			{
                if (TempJoinColumnCol.IsEqual(joinColumn))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Determines whether the QuaneVo.Api.Reports.JoinColumnCollection contains a specific column name.
		/// </summary>
		/// <param name="fullColumnName">The QuaneVo.Api.Reports.EntityColumn full name to locate in the QuaneVo.Api.Reports.JoinColumnCollection.</param>
        /// <returns>true If the collection contains an element with the specified Id; otherwise,false.</returns> 
		public bool ContainsColumnName(string fullColumnName)
		{
			foreach (JoinColumn col in this)
			{
                if (col.FromColumn.FullKeyName == fullColumnName || col.ToColumn.FullKeyName == fullColumnName)
					return true;
			}
			return false;
		}

        /// <summary> Creates a new instance of the QuaneVo.Api.Reports.JoinColumnCollection based off the current JoinColumncollection.</summary>
		public JoinColumnCollection Clone()
		{
			JoinColumnCollection newJoinColumnCol = new JoinColumnCollection();
			foreach (JoinColumn TempJoinColumnCol in this)
			{
				newJoinColumnCol.Add(TempJoinColumnCol.Clone());
			}
			return newJoinColumnCol;
        }

        /// <summary>
        ///  Sets the JoinColumnCollection back to mnemonics. This is to support the use of custom joins setup through ID columns instead of Mnemonics
        /// </summary>
        public void SetColumnMnemonics()
        {
            foreach (JoinColumn join in this)
            {
                if (join.FromColumn.ExpressionType == JoinExpressionType.Column)
                {
                    // Maps the id-based full key to its mnemonic and keeps only the column part,
                    // leaving the entity name as it was. Expression sides are left unchanged.
                    string column = Utilities.GetColumnName(pageInfo.GetMnemonicFromId(join.FromColumn.FullKeyName));
                    join.FromColumn.Initialize(join.FromColumn.EntityName, column, JoinExpressionType.Column);
                }
                if (join.ToColumn.ExpressionType == JoinExpressionType.Column)
                {
                    string column = Utilities.GetColumnName(pageInfo.GetMnemonicFromId(join.ToColumn.FullKeyName));
                    join.ToColumn.Initialize(join.ToColumn.EntityName, column, JoinExpressionType.Column);
                }
            }
        }

        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Determine if this is valid against the specified entity collection
        /// </summary>
        public bool IsInvalid(ReportEntityCollection entities)
        {
            foreach (JoinColumn joinColumn in this)
            {
                // Only column sides are checked; expression sides are never looked up. The first
                // bad column is logged and stops the scan.
                if (joinColumn.FromColumn.ExpressionType == JoinExpressionType.Column && entities.EntityColumns.GetColumn(joinColumn.FromColumn.FullKeyName, null) == null)
                {
                    logger.Error("Invalid Column On Left Side of Join " + joinColumn.FromColumn.FullKeyName);
                    return true;
                }
                if (joinColumn.ToColumn.ExpressionType == JoinExpressionType.Column && entities.EntityColumns.GetColumn(joinColumn.ToColumn.FullKeyName, null) == null)
                {
                    logger.Error("Invalid Column On Right Side of Join: " + joinColumn.ToColumn.FullKeyName);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets or sets the delimited string value the QuaneVo.Api.Reports.JoinColumnCollection.
        /// </summary>
        /// <example>
        /// <code>
        /// <![CDATA[
        /// <Reports title="Sales Summary" fileType="srw">...  
        /// <ReportEntities>...
        /// <ReportEntity name="Orders" displayFormat ="[Ordered]" isLevel="false">...
        /// <JoinTo name ="Shippers" type="In" joinString="Shipped Via=Shipper ID"/>
        /// </ReportEntity>...
        /// </ReportEntities>...
        /// </Reports>
        /// ]]>
        /// </code>
        /// </example> 
        /// <value>A string that is broken up using a split delimiter.</value>
        /// <remarks>
        /// <para>
        ///  Each JoinColumn is written as the full key name of its from column and the full key
        ///  name of its to column, delimited by "|^|". Continuing with the example code above,
        ///  the join would be written as "Orders.Shipped Via|^|Shippers.Shipper ID".
        /// </para>
        /// <para>
        ///  Subsequent JoinColumns are separated using "|~|". If there was a second 
        ///  JoinColumn from a column called "Order Date" to another called "Order ID"
        ///  then <see cref="QuaneVo.Api.Reports.JoinColumnCollection.DelimitedString">JoinColumnCollection.DelimitedString
        ///  </see> would have a value of "Orders.Shipped Via|^|Shippers.Shipper ID|~|Orders.Order Date|^|Shippers.Order ID".
        /// </para>
        /// </remarks>
		public string DelimitedString
		{
			get
			{
				return GetDelimitedString(true, "|~|", "|^|");
			}
			set
			{
				// The string form holds only the from and to keys, so comparison, conjunction,
				// level and expression type do not survive; use the JSON form to keep them.
				Clear();
				if (!string.IsNullOrEmpty(value))
				{
					string[] joins = Utilities.SplitString(value, "|~|");
					foreach (string join in joins)
					{
						string[] all = Utilities.SplitString(join, "|^|");
                        // Each entry needs both halves; a missing "|^|" causes an index exception
                        // after some joins have already been added.
                        Add(new KeyColumn(all[0]), new KeyColumn(all[1]));
					}
				}
			}
		}
	    public string GetJSON()
	    {
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
	        // Serializes the collection as a plain list of JoinColumn, which SetFromJSON reads
	        // back.
	        return json.Serialize(this);
        }

	    public void SetFromJSON(string json)
	    {
	        // Clears first, so a bad JSON string that throws leaves the collection empty.
	        Clear();
	        if (!string.IsNullOrEmpty(json))
	        {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                List<JoinColumn> joinCols = serializer.Deserialize<List<JoinColumn>>(json);	   
                foreach (var join in joinCols)
                {
                    Add(join);
                }
            }
	    }

        /// <summary>
        /// Sets the <see cref="QuaneVo.Api.Reports.JoinColumnCollection">
        /// JoinColumnCollection</see>'s <see cref="QuaneVo.Api.Reports.KeyColumn">
        /// KeyColumn</see>s using two delimited strings that correspond to the 
        /// <see cref="QuaneVo.Api.Reports.JoinColumnCollection.FromColumns">FromColumns</see>
        /// and the <see cref="QuaneVo.Api.Reports.JoinColumnCollection.ToColumns">ToColumns</see>.
        /// </summary>
        /// <param name="toDelimitedString">A string of explicitly-qualified column names
        /// delimited by "|~|".</param>
        /// <param name="fromDelimitedString">A string of explicitly-qualified column names
        /// delimited by "|~|".</param>
        /// <returns>A value of <see langword="true"/> if successful; otherwise, <see langword="false"/></returns>
        /// <remarks>
        /// <para>This can be used to configure a JoinColumnCollection instance
        /// using delimited strings from the Metadata/Lanvalin databases on the server side.</para>
        /// </remarks>
        public bool SetFromToDelimitedString(string fromDelimitedString, string toDelimitedString)
        {
            Clear();

            // If either string is empty the collection ends up empty and the method returns false.
            if (!string.IsNullOrEmpty(fromDelimitedString) && !string.IsNullOrEmpty(toDelimitedString))
            {
                string[] fromJoins = Utilities.SplitString(fromDelimitedString, "|~|");
                string[] toJoins = Utilities.SplitString(toDelimitedString, "|~|");

                // The lists are paired by position, so their counts must match; on a mismatch it
                // returns false and leaves the collection empty.
                if (fromJoins.Length != toJoins.Length)
                {
                    return false;
                }

                for (int i = 0; i < fromJoins.Length; i++)
                {
                    Add(new KeyColumn(fromJoins[i]), new KeyColumn(toJoins[i]));
                }
                return true;
            }
            return false;
        }

        /// <summary>
		/// Gets the delimited display string for this JoinColumnCollection.
		/// </summary>
        /// <value>
        /// A value that contains the
        /// <see cref="QuaneVo.Api.Reports.JoinColumnCollection.FromColumns">FromColumns</see>
        /// and <see cref="QuaneVo.Api.Reports.JoinColumnCollection.ToColumns">ToColumns</see>
        /// key names, delimited by " - " and separated by a comma and space.
        /// </value>
        /// 
        /// <remarks>
        /// <para>
        /// This returns a string that is suitable for user display.
        /// </para>
        /// <para>
        /// This version of the property returns a string equivalent to this example code:
        /// <example>
        /// <code>
        /// <![CDATA[
        /// 	foreach(JoinColumn JoinCol in this)
		///	    {
		///		    if (returnString != "")
		///		    {
		///			    returnString = returnString + ", ";
		///		    }
        ///	        returnString = returnString + JoinCol.FromColumn.KeyName + " - " + JoinCol.ToColumn.KeyName;
		///	    }
        /// ]]>
        /// </code></example>
        /// </para>
        /// </remarks>
        public string DisplayString
		{
			get
			{
				return GetDelimitedString(false, ", ", " - ");
			}
		}

		/// <summary>
        /// Gets the delimited string for use as tooltip on the UI.
		/// </summary>
        /// <value>
        /// Gets the delimited string for this JoinColumnCollection
        /// <para>
        ///   The value will contain each QuaneVo.Api.Reports.JoinColumn.FromColumn 
        /// and QuaneVo.Api.Reports.JoinColumn.ToColumn key names, delimited by " - ".
        /// It does not include the QuaneVo.Api.Reports.KeyColumn.EntityName. In addition
        /// it will separate each join column by a carriage return-linefeed character pair.
        /// </para>
        /// </value>
        /// 
        /// <remarks>
        /// <para>
        /// This property is used to return a string that contains the QuaneVo.Api.Reports.
        /// JoinColumn.FromColumn and QuaneVo.Api.Reports.JoinColumn.ToColumn key names,
        /// however each JoinColumn is
        /// on a separate line by using a carriage return linefeed combination.
        /// </para>
        /// <para>
        /// This version of the property returns a string equivalent to this example code:
        /// <example>
        /// <code>
        /// <![CDATA[
        ///    foreach(JoinColumn JoinCol in this)
        ///     {
        ///         if (returnString != "")
        ///         {
        ///             returnString = returnString + "\r\n";
        ///         }
        ///         returnString = returnString + JoinCol.FromColumn.KeyName + " - " + JoinCol.ToColumn.KeyName;
        ///     } 
        /// ]]>
        /// </code></example>
        /// </para>
        /// </remarks>
        public string TooltipString
		{
			get
			{
				return GetDelimitedString(false, "\r\n", " - ");
			}
		}

        private string GetDelimitedString(bool fullKey, string mainDelimiter, string subDelimiter)
        {
            string returnString = "";
            foreach (JoinColumn joinCol in this)
            {
                if (returnString != "")
                {
                    returnString += mainDelimiter;
                }
                // Only fullKey output keeps entity names and can be parsed by the DelimitedString
                // setter.
                returnString += (fullKey ? joinCol.FromColumn.FullKeyName : joinCol.FromColumn.KeyName) + subDelimiter +
                                (fullKey ? joinCol.ToColumn.FullKeyName : joinCol.ToColumn.KeyName); 
            }
            return returnString;
        }

        public KeyColumnCollection FromColumns
        {
            get
            {
                return GetColumns(true);
            }
        }

        public KeyColumnCollection ToColumns
        {
            get
            {
                return GetColumns(false);
            }
        }

	    private KeyColumnCollection GetColumns(bool isFrom)
        {
            // A new collection is built on each read, so adding to FromColumns or ToColumns does
            // not change the joins, though the KeyColumn objects are the same shared instances.
            KeyColumnCollection columns = new KeyColumnCollection();
            foreach (JoinColumn col in this)
            {
                columns.Add(isFrom ? col.FromColumn : col.ToColumn);
            }
            return columns;
        }
        
        /// <summary>
        /// Swaps the From and To columns.
        /// </summary>
        public void ReverseColumns()
        {
            foreach (JoinColumn joinCol in this)
            {
                // Each join swaps in place, so this changes the shared JoinColumn objects.
                joinCol.ReverseColumns();
            }
        }
    }
}
