using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Ends an execution run only to generate SQL: carries every SQL statement generated and the
    /// data sources they are for.
    /// </summary>
    public class WrAllSqlStatementsGeneratedException : ApplicationException
    {
        /// <summary>
        /// Creates the exception with the statements and, in the same order, their data source ids.
        /// </summary>
        public WrAllSqlStatementsGeneratedException(string[] sqlStatements, string[] dataSources = null)
            : base("All SQL statements generated")
        {
            SqlStatements = sqlStatements;
            DataSources = dataSources;
        }

        /// <summary>The SQL statements generated.</summary>
        public string[] SqlStatements { get; private set; }

        /// <summary>Data source id of each statement, or null when not known.</summary>
        public string[] DataSources { get; private set; }
    }
}
