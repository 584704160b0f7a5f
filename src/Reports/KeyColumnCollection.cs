using System;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// The key columns of an entity, or one side of a join's columns. Once marked static (shared
    /// setup data) it can no longer be changed.
    /// </summary>
    public class KeyColumnCollection : WrProtectedList<KeyColumn>
    {
        private PageInfo pageInfo => PageInfoCache.GetPageInfo(true);

        /// <summary>
        /// Adds a column key of the named entity.
        /// </summary>
        public void Add(string entityName, string keyName)
        {
            Add(new KeyColumn(entityName, keyName, JoinExpressionType.Column));
        }

        /// <summary>
        /// True when a key has this full name ("Entity.column").
        /// </summary>
        public bool Contains(string fullKeyName)
        {
            foreach (KeyColumn keyColumn in collection)
            {
                if (keyColumn.FullKeyName == fullKeyName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives every key the new entity name, after the entity was renamed.
        /// </summary>
        public void UpdateEntityName(string entityName)
        {
            UpdateCheck();
            foreach (KeyColumn keyColumn in collection)
            {
                keyColumn.EntityName = entityName;
            }
        }

        /// <summary>
        /// Turns id-based column keys back into mnemonic column names, keeping the entity name.
        /// Expression sides are left unchanged.
        /// </summary>
        public void SetColumnMnemonics()
        {
            foreach (KeyColumn keyColumn in collection)
            {
                if (keyColumn.ExpressionType == JoinExpressionType.Column)
                {
                    string column = Utilities.GetColumnName(pageInfo.GetMnemonicFromId(keyColumn.FullKeyName));
                    if (column != keyColumn.KeyName)
                    {
                        keyColumn.Initialize(keyColumn.EntityName, column, JoinExpressionType.Column);
                    }
                }
            }
        }

        /// <summary>
        /// A copy, not static, with copied keys. A non-empty newEntityName gives every key that
        /// entity name.
        /// </summary>
        public KeyColumnCollection Clone(string newEntityName)
        {
            KeyColumnCollection keyColumns = new KeyColumnCollection();
            foreach (KeyColumn keyColumn in collection)
            {
                KeyColumn newKeyColumn = keyColumn.Clone();
                if (!string.IsNullOrEmpty(newEntityName))
                {
                    newKeyColumn.EntityName = newEntityName;
                }
                keyColumns.collection.Add(newKeyColumn);
            }
            return keyColumns;
        }

        /// <summary>
        /// The values of the keys on the current row, separated by spaces, so that all-blank keys
        /// give a blank string.
        /// </summary>
        public string GetKeyValues(ExecuteDataTable executeDt)
        {
            StringBuilder sb = new StringBuilder();
            string separator = "";

            foreach (KeyColumn keyColumn in collection)
            {
                sb.Append(separator);
                sb.Append(executeDt.GetCurrentValue(keyColumn.FullKeyName));
                separator = " ";
            }

            return sb.ToString();
        }

        /// <summary>
        /// True when there are keys and every one of them is null or empty on the given row, as
        /// for the missing side of an outer join.
        /// </summary>
        public bool IsNullOrEmpty(ExecuteDataTable executeDt, ExecuteDataTable.RowLoc rowLoc)
        {
            if (collection.Count == 0)
            {
                return false;
            }

            foreach (KeyColumn keyColumn in collection)
            {
                if (!string.IsNullOrEmpty(executeDt.GetValue(keyColumn.FullKeyName, rowLoc)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when every key has the same value (ignoring case) on the current row as on the
        /// previous row, or the next row when compareToNext is set. currentValue gets the key
        /// values of the current row.
        /// </summary>
        public bool IsEqualValue(ExecuteDataTable executeDt, bool compareToNext, out string currentValue)
        {
            currentValue = GetKeyValues(executeDt);
            ExecuteDataTable.RowLoc otherLoc = compareToNext ? ExecuteDataTable.RowLoc.Next : ExecuteDataTable.RowLoc.Previous;

            foreach (KeyColumn keyColumn in collection)
            {
                string current = executeDt.GetValue(keyColumn.FullKeyName, ExecuteDataTable.RowLoc.Current);
                string other = executeDt.GetValue(keyColumn.FullKeyName, otherLoc);

                if (String.Compare(current, other, true) != 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
