using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using System.Data;
using System.Xml.Xsl;
using System.Text.RegularExpressions;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Roles 
{
    /// <summary>
    /// Selects what Data Objects are permitted to be used by a User
    /// Is associated with a Role
    /// </summary>
    public class DataObject
    {
        #region Properties

            public string Name { get { return name; } set { name = value; } }

        #endregion

        #region Member variables

            private string name;

        #endregion

        public DataObject()
        {
        }

        public DataObject(DataObject dataObject)
        {
            name = dataObject.name;
        }

        /// <summary>
        /// Populates the object with the given data row columns
        /// </summary>
        public void LoadData(DataRow dr)
        {
            this.Name = dr["name"].ToString();
        }

        /// <summary>
        /// Adds a data row holding the object values as a child of the given row
        /// </summary>
        /// <param name="parentDr">The parent data row</param>
        public void SaveData(DataRow parentDr)
        {
            DataTable dt = parentDr.Table.DataSet.Tables["dataobject"];
            DataRow dr = dt.NewRow();
            dr.SetParentRow(parentDr);
            dt.Rows.Add(dr);
            dr["name"] = this.Name;
        }
    }

    /// <summary>
    /// List of DataObjects for a Role
    /// </summary>
    public class DataObjectCollection : List<DataObject>
    {
        #region Member variables and Properties
        /// <summary>
        /// Resolved again on every access from the page cache; the pageInfo passed to the
        /// constructor is ignored.
        /// </summary>
        private PageInfo pageInfo { get { return PageInfoCache.GetPageInfo(true); } }

        /// <summary>
        /// Flag to indicate if all data is permissible, or none. Can't do a combination if this flag is set.
        /// </summary>
        private bool includeAll = true;
        public bool IncludeAll { get { return includeAll; } set { includeAll = value; } }

        #endregion


        public DataObjectCollection(PageInfo pageInfo)
        {
        }

        public DataObjectCollection()
        {
        }

        public DataObjectCollection(DataObjectCollection dataObjectCollection)
        {
            this.includeAll = dataObjectCollection.includeAll;

            foreach (DataObject dataObject in dataObjectCollection)
            {
                this.Add(new DataObject(dataObject));
            }
        }

        /// <summary>
        /// Loads the objects which are permissible from the given data rows
        /// </summary>
        public void LoadData(DataRow[] drs)
        {
            // Null or empty input leaves the collection unchanged, keeping IncludeAll true by
            // default. Only the first row is read.
            if (drs == null || drs.Length == 0)
                return;

            DataRow dr = drs[0];

            // Throws if include_all is DBNull or cannot be converted to a boolean.
            includeAll = Convert.ToBoolean(dr["include_all"]);

            DataRow[] childRows = dr.GetChildRows("dataobjects_dataobject");

            foreach (DataRow childDr in childRows)
            {
                DataObject dataObject = new DataObject();
                dataObject.LoadData(childDr);
                this.Add(dataObject);
            }
        }

        /// <summary>
        /// Adds the data rows for the objects as children of the given row
        /// </summary>
        public void SaveData(DataRow parentDr)
        {
            // Exactly one "dataobjects" row is written per call, with the object rows as its
            // children; calling twice adds duplicates.
            DataTable dt = parentDr.Table.DataSet.Tables["dataobjects"];
            DataRow dr;
            dr = dt.NewRow();
            dr.SetParentRow(parentDr);
            dt.Rows.Add(dr);

            dr["include_all"] = IncludeAll;

            foreach (DataObject dataObject in this)
            {
                dataObject.SaveData(dr);
            }
        }

        // find by name
        public DataObject GetDataObject(string dataObjectName)
        {
            foreach (DataObject selection in this)
            {
                if (selection.Name == dataObjectName)
                    return selection;
            }

            return null;
        }


        public DataObject NewDataObject()
        {
            DataObject obj = new DataObject();
            this.Add(obj);
            return obj;
        }

        /// <summary>
        /// Listing an object flips the default. With IncludeAll true a listed object is denied;
        /// with IncludeAll false only listed objects are allowed. Matching is case-sensitive.
        /// </summary>
        public bool IsAllowed(string objectName)
        {
            foreach (DataObject obj in this)
            {
                if (obj.Name == objectName)
                    return !this.IncludeAll;
            }

            return this.IncludeAll;
        }
    }





    /// <summary>
    /// Modifies, and manages the flow of data into the report
    /// </summary>
    public class DataObjectRow
    {
        #region Member variables and Properties

            private string name, dbName, filterString;
            private PageInfo pageInfo { get { return PageInfoCache.GetPageInfo(true); } }

            /// <summary>
            /// The single name of the object unit, e.g. Customers or Customer List or Word or datasource where query ref is used.
            /// </summary>
            public string ObjectName
            {
                get
                {
                    return name;
                }
                // Setting the name also looks up the entity's database name. An unknown entity
                // leaves the earlier dbName in place, so DbName can go stale.
                set
                {
                    name = value;
                    Entity entity = pageInfo.SetupData.Entities.GetEntity(ObjectName, true, false);

                    if (entity != null)
                    {
                        dbName = entity.DbName;
                    }
                }
            }

            public string DbName
            {
                get
                {
                    // Falls back to the object name when no entity was found.
                    return dbName ?? name;
                }
            }
            
            /// <summary>
            /// The filter mask used to manipulate the data from this data object in the final query
            /// </summary>
            public string FilterString 
            { 
                get { return filterString; } 
                // A null value throws. A leading "where", in any case, is removed so the text can
                // be put after a WHERE later; "Where  a=1" becomes "a=1".
                set {
                    filterString = value.Trim();

                    if (filterString.ToLower().StartsWith("where"))
                    {
                        filterString = filterString.Substring("where".Length).Trim();
                    }
                } 
            }

        #endregion
        
        #region Constructors

            public DataObjectRow()
            {
            }

            /// <summary>
            /// Copies the fields directly so that no entity lookup runs again.
            /// </summary>
            public DataObjectRow(DataObjectRow row)
            {
                name = row.name;
                dbName = row.dbName;
                filterString = row.filterString;
            }

            [Obsolete("PageInfo is no longer required")]
            public DataObjectRow(PageInfo pageInfo)
            { }

        #endregion

        /// <summary>
        /// Populates the object with the given data row columns
        /// </summary>
        public void LoadData(DataRow dr)
        {
            // ObjectName must be set before the filter, because its setter resolves dbName.
            this.ObjectName = dr["name"].ToString();
            this.FilterString = dr["filter"].ToString();
        }

        /// <summary>
        /// Adds a data row holding the object values as a child of the given row
        /// </summary>
        /// <param name="parentDr">The parent data row</param>
        public void SaveData(DataRow parentDr)
        {
            DataTable dt = parentDr.Table.DataSet.Tables["dataobjectrow"];
            DataRow dr;
            dr = dt.NewRow();
            dr.SetParentRow(parentDr);
            dt.Rows.Add(dr);
            dr["name"] = this.ObjectName;
            dr["filter"] = this.FilterString;
        }

        /// <summary>
        /// Gets the filter string for this function
        /// </summary>
        /// <param name="useEntityNames">Do we want to force the query to use entity names instead of db names</param>
        /// <param name="useDbNames">Do we want to force the query to use db names</param>
        /// <returns></returns>
        public string GetFilterString(bool useEntityNames, bool useDbNames, bool isDataSetFilter, bool isFilterDropdown, char[] columnDelimiters)
        {
            // Rewrites the stored filter into query form. The order is: quoting, then parameter
            // values, then entity and column names. Parameter values are filled in before names
            // are rewritten, so names produced by those values are rewritten as well.
            string rep = this.FilterString;

            // Turns each double-quoted run into brackets, e.g. "Order Date" becomes [Order Date].
            // Positions are unchanged because the length stays the same.
            if (isDataSetFilter)
            {
                // kludge for SQLite
                Regex rx = new Regex(@"[""][^""]+[""]", RegexOptions.IgnoreCase);
                MatchCollection ms = rx.Matches(rep);

                foreach (Match m in ms)
                {
                    char[] chars = rep.ToCharArray();
                    chars[m.Index] = '[';
                    chars[m.Index + m.Length - 1] = ']';
                    rep = new String(chars);
                }
            }

            rep = this.pageInfo.SetupData.Parameters.SetValues(rep, true);

            // Strips the "ObjectName." prefix, leaving bare column names. The object name is used
            // as a regex pattern without escaping.
            if (!useEntityNames)
            {
                Regex rx = new Regex(this.ObjectName + @"\.", RegexOptions.IgnoreCase);
                rep = rx.Replace(rep, "");
            }
            else
            {
                string mnemonic = pageInfo.GetMnemonicFromId(this.ObjectName);
                // Throws a null reference if the mnemonic does not resolve to an entity.
                Entity entity = pageInfo.SetupData.Entities.GetEntity(mnemonic, false, true);

                // if we want to use a backend data table rep
                string normEntityName = useDbNames ? pageInfo.SetupData.Entities.GetDataObjectNameForSql(entity.Name, columnDelimiters, false, true, isFilterDropdown) : entity.Name;

                if (!useDbNames)
                {
                    // replaces mnemonics with the appropriate name
                    rep = Regex.Replace(rep, ObjectName + @"\.", mnemonic + ".", RegexOptions.IgnoreCase);
                }
                else if (isFilterDropdown && entity.HasFilterData)
                {
                    // Filter dropdowns point the prefix at the entity's filter table when it has
                    // one.
                    rep = Regex.Replace(rep, ObjectName + @"\.", entity.FilterDbName + ".", RegexOptions.IgnoreCase);
                }

                // Each column reference, bare or prefixed with the entity's db name or name, is
                // replaced with normEntityName.ActualName. The lookahead skips text followed by a
                // word character, a dot or a quote.
                for (int i = 0; i < entity.Columns.Length; i++)
                {
                    EntityColumn entityColumn = entity.Columns[i];

                    // (?<=\s|^)((X_EntityName\.)|(X_MnemEntityName\.)|)((X_MnemColumnName)|(X_ActColumnName))(?!=[\w.\'])
                    Regex r = new Regex(@"(?<=\s|^)((" + Regex.Escape(entity.DbName) + @"\.)|(" + Regex.Escape(entity.Name) + @"\.)|)((" + Regex.Escape(entityColumn.Name) +
                        @")|(" + Regex.Escape(entityColumn.ActualName) + @"))(?![\w.\'])", RegexOptions.IgnoreCase);

                    MatchCollection ms = r.Matches(rep);

                    if (ms.Count != 0)
                    {
                        // remove all `Entity`.`Col` expressions.

                        Regex entityExpr = new Regex(@"(" + entity.Schema + @"\.)?(?<entity>([\[\'\""\`])?((" +
                            Regex.Escape(entity.DbName) + @")|(" + Regex.Escape(entity.Name) +
                            @"))([\]\'\""\`])?)\.([\[\'\""\`])?(?<column>[\w\s]+\w)([\]\'\""\`])?",
                            RegexOptions.IgnoreCase);

                        MatchCollection entityMatches = entityExpr.Matches(rep);

                        // Works from last to first so that replacing text does not shift the
                        // positions of matches that are still to be handled.
                        foreach (Match m in ms.Cast<Match>().Reverse())
                        {
                            bool foundSynonym = false;

                            foreach (Match n in entityMatches)
                            {
                                // Positions from entityMatches were taken before any replacement.
                                // They stay valid only because the matches are handled from the
                                // end backwards.
                                if (m.Index >= n.Index && m.Index + m.Length <= n.Index + n.Length)
                                {
                                    // this is used to see if we're referencing a column whose natural name is the same
                                    // as our value column but in a different entity that is not ours
                                    //
                                    // we cannot simply replace this, since it's not our started entity
                                    foundSynonym = true;
                                    var refAlias = n.Groups["column"].Value.ToLower();

                                    if (refAlias != entityColumn.ActualName.ToLower() && refAlias != entityColumn.Name.ToLower())
                                    {
                                        // not our value, next
                                        break;
                                    }

                                    // this intersects with our column element
                                    rep = rep.Substring(0, n.Index) + normEntityName + "." + entityColumn.ActualName + rep.Substring(n.Index + n.Length);
                                    break;
                                }
                            }

                            if (!foundSynonym)
                            {
                                rep = rep.Substring(0, m.Index) + normEntityName + "." + entityColumn.ActualName + rep.Substring(m.Index + m.Length);
                            }
                        }
                    }
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("["+filterString+"] -> ["+rep+"]");
            }

            return rep;
        }

        /// <summary>
        /// Columns whose names appear in the filter. Longer names are tested first and removed once
        /// found, so "OrderDate" is not also counted as "Order".
        /// </summary>
        public EntityColumn[] EntityColumns
        {
            get
            {
                string mnemonic = pageInfo.GetMnemonicFromId(this.ObjectName);
                Entity entity = pageInfo.SetupData.Entities.GetEntity(mnemonic, false, true);

                List<EntityColumn> sorted = new List<EntityColumn>();
                sorted.AddRange(entity.Columns);
                sorted.Sort(delegate(EntityColumn a, EntityColumn b) {
                    return (a.Name.Length < b.Name.Length) ? 1 : ((a.Name.Length > b.Name.Length) ? -1 : 0);
                });
                List<EntityColumn> foundlist = new List<EntityColumn>();
                string rep = FilterString;

                foreach (EntityColumn c in sorted)
                {
                    if (rep.IndexOf(c.Name, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        foundlist.Add(c);
                        // The search ignores case but Replace is case-sensitive, so a name written
                        // in a different case stays in the text and can match again.
                        rep = rep.Replace(c.Name, "");
                    }
                }

                return foundlist.ToArray();
            }
        }

        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
    }
}
