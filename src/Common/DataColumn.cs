using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Infragistics.WebUI.UltraWebCalcManager;
using QuaneVo.Api.Data;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// A column a data object selects: "Entity.Column" (entity and column by their mnemonic
    /// names, or by database column name), a formula "=..." over
    /// fields "{Entity.Column}", or raw database SQL "+...".
    /// </summary>
    public class DataColumn
    {
        private readonly PageInfo pageInfo;

        /// <summary>
        /// Creates a column from its full name; isDbName marks a key or join column, whose name a
        /// report holds in mnemonic form and a setup join in database form: the alias lookup maps
        /// the first and leaves the second as given.
        /// </summary>
        public DataColumn(PageInfo pageInfo, string name, bool isDbName = false)
        {
            this.pageInfo = pageInfo;
            this.Name = name;
        }

        /// <summary>Full name as given.</summary>
        public string Name { get; }

        /// <summary>Name of the column in the result when it differs from Name (aliased or virtual columns); null otherwise.</summary>
        public string ColumnSchemaName { get; set; }

        /// <summary>True for a formula ("=...").</summary>
        public bool IsFormula
        {
            get { return Name.StartsWith("="); }
        }

        /// <summary>True for raw database SQL ("+...").</summary>
        public bool IsDbFormula
        {
            get { return Name.StartsWith("+"); }
        }

        /// <summary>The formula text of a formula column.</summary>
        public string Formula
        {
            get { return IsFormula ? Name : null; }
        }

        /// <summary>The column part of the name; the whole name for formulas and database SQL.</summary>
        public string ColumnName
        {
            get { return IsFormula || IsDbFormula ? Name : Utilities.GetColumnName(Name); }
        }

        /// <summary>The entity of the column (the first entity of a formula); "" for database SQL.</summary>
        public string EntityName
        {
            get { return EntityNames.FirstOrDefault() ?? ""; }
        }

        /// <summary>The entities the column reads: its entity, or the entities of a formula's fields.</summary>
        public List<string> EntityNames
        {
            get
            {
                var names = new List<string>();
                if (IsFormula)
                {
                    foreach (Match match in EntityColumnsCollection.DataFieldRegex.Matches(Name))
                    {
                        string entityName = Utilities.GetEntityName(match.Value);
                        if (!names.Contains(entityName))
                        {
                            names.Add(entityName);
                        }
                    }
                }
                else if (!IsDbFormula)
                {
                    names.Add(Utilities.GetEntityName(Name));
                }
                return names;
            }
        }

        /// <summary>The ids of the entities in EntityNames.</summary>
        public List<string> EntityIds
        {
            get
            {
                var ids = new List<string>();
                foreach (string entityName in EntityNames)
                {
                    Entity entity = pageInfo.SetupData.Entities.GetEntity(entityName);
                    if (entity != null && !ids.Contains(entity.Id))
                    {
                        ids.Add(entity.Id);
                    }
                }
                return ids;
            }
        }

        /// <summary>True when the column is a key of its entity or a column of a join.</summary>
        public bool IsKeyOrJoin
        {
            get
            {
                if (IsFormula || IsDbFormula)
                {
                    return false;
                }
                Entity entity = pageInfo.SetupData.Entities.GetEntity(EntityName);
                return (entity != null && entity.KeyColumns.Contains(Name)) || pageInfo.SetupData.Joins.ContainsColumnName(Name);
            }
        }

        /// <summary>Database name "table.column" of the column; the name itself for formulas.</summary>
        public string DbName
        {
            get { return IsFormula || IsDbFormula ? Name : pageInfo.GetDbFromMnemonic(Name, null); }
        }

        /// <summary>Database name of the column without its table.</summary>
        public string DbColumnName
        {
            get { return Utilities.GetColumnName(DbName); }
        }

        /// <summary>
        /// Database name "table.column" with the given delimiters (e.g. "[T].[c]").
        /// </summary>
        public string GetDbName(char[] delimiters, bool findColumnAlias, bool forFilterDropdown)
        {
            return pageInfo.GetDbFromMnemonic(Name, delimiters, findColumnAlias, forFilterDropdown);
        }

        /// <summary>
        /// Database column name within the delimiters (e.g. "[c]"); a space as first delimiter
        /// means none.
        /// </summary>
        public string GetDelimitedName(char[] delimiters)
        {
            if (delimiters == null || delimiters.Length < 2 || delimiters[0] == ' ')
            {
                return DbColumnName;
            }
            return delimiters[0] + DbColumnName + delimiters[1];
        }

        /// <summary>Data source of the column's entity; -1 when none.</summary>
        public int GetDataSourceId()
        {
            string entityName = EntityName;
            Entity entity = string.IsNullOrEmpty(entityName) ? null : pageInfo.SetupData.Entities.GetEntity(entityName);
            return entity == null ? -1 : entity.DataSourceId;
        }

        /// <summary>
        /// SQL of a formula column: the formula translated for the database, with each field
        /// "{Entity.Column}" replaced by the qualified, delimited database column.
        /// </summary>
        public static string GetFormulaSqlString(PageInfo pageInfo, string formula, DbConnect dbConnect, bool isFilterDropdown)
        {
            string flattenedFormulaText = FormulaDataTypeParser.FlattenFormulaFilterText(pageInfo, formula, null);
            CellFormula cellFormula = CellFormula.CreateFormula(pageInfo, flattenedFormulaText, CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.Parameter);
            FormulaParser parser = cellFormula.WrFormula.GetFormulaParser(dbConnect.FormulaDictionary);

            string formulaSql = parser.GetFormulaSql();
            foreach (CellVariable variable in cellFormula.VariableCollection.Variables)
            {
                formulaSql = variable.UnTokenize(formulaSql);
            }

            foreach (Match match in EntityColumnsCollection.DataFieldRegex.Matches(formulaSql))
            {
                string field = match.Value;
                string sqlName = pageInfo.SetupData.Entities.GetDataObjectNameForSql(Utilities.GetEntityName(field), dbConnect.EntityDelimiters, false, true, isFilterDropdown)
                    + "." + new DataColumn(pageInfo, field).GetDelimitedName(dbConnect.ColumnDelimiters);
                formulaSql = formulaSql.Replace("{" + field + "}", sqlName);
            }

            formulaSql = FormulaToSQL.GetParameterValueForSQLConversion(pageInfo, formulaSql);
            formulaSql = FormulaToSQL.GetMonthNameSQLConversion(pageInfo, formulaSql);
            if (FormulaDataTypeParser.GetExpectedReturnType(pageInfo, cellFormula) == Constants.DataType.Boolean)
            {
                formulaSql = string.Format(FormulaToSQL.BooleanSQLString, formulaSql);
            }
            return formulaSql;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
