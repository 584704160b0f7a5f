using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// One side of a join or one key of an entity: the entity name and the column name (or, for
    /// expression sides, the '+'-marked formula text), kept as "Entity.column".
    /// </summary>
    public class KeyColumn : WrProtectedObject
    {
        /// <summary>
        /// Creates an empty key column; used by the JSON reader of JoinColumnCollection.
        /// </summary>
        public KeyColumn()
        {
            ExpressionType = JoinExpressionType.Column;
        }

        /// <summary>
        /// Creates a column key from a full name "Entity.column"; text before the first period is
        /// the entity name. A name without a period has no entity part.
        /// </summary>
        public KeyColumn(string fullKeyName)
        {
            if (fullKeyName != null && fullKeyName.IndexOf('.') != -1)
            {
                Initialize(Utilities.GetEntityName(fullKeyName), Utilities.GetColumnName(fullKeyName), JoinExpressionType.Column);
            }
            else
            {
                Initialize(null, fullKeyName, JoinExpressionType.Column);
            }
        }

        /// <summary>
        /// Creates a key of the named entity.
        /// </summary>
        public KeyColumn(string entityName, string keyName, JoinExpressionType expressionType)
        {
            Initialize(entityName, keyName, expressionType);
        }

        /// <summary>The entity the key belongs to.</summary>
        public string EntityName { get; set; }

        /// <summary>The column name, or the formula text of a non-column side.</summary>
        public string KeyName { get; set; }

        /// <summary>What KeyName holds: a column, constant, subquery or expression.</summary>
        public JoinExpressionType ExpressionType { get; set; }

        /// <summary>
        /// "Entity.column", or KeyName alone when there is no entity name.
        /// </summary>
        public string FullKeyName
        {
            get
            {
                if (KeyName == null)
                {
                    return null;
                }
                return string.IsNullOrEmpty(EntityName) ? KeyName : EntityName + "." + KeyName;
            }
        }

        /// <summary>
        /// Sets all three parts at once.
        /// </summary>
        public void Initialize(string entityName, string keyName, JoinExpressionType expressionType)
        {
            EntityName = entityName;
            KeyName = keyName;
            ExpressionType = expressionType;
        }

        /// <summary>
        /// The full name to select as a group-by column when the entity is grouped; null when the
        /// entity is not grouped or the key is not a plain column.
        /// </summary>
        public string GetFullGroupName(bool groupByFlag)
        {
            if (!groupByFlag || ExpressionType != JoinExpressionType.Column)
            {
                return null;
            }
            return FullKeyName;
        }

        /// <summary>
        /// The full key name in its alias (mnemonic) form, as sorts and cells use it.
        /// </summary>
        public string GetFullKeyAlias(PageInfo pageInfo)
        {
            return pageInfo.GetMnemonicFromId(FullKeyName);
        }

        /// <summary>
        /// A copy that is not static.
        /// </summary>
        public KeyColumn Clone()
        {
            return new KeyColumn(EntityName, KeyName, ExpressionType);
        }
    }
}
