/*
 * Keeps a set of columns, each with its entity, column name and numeric data type, held in a
 * dictionary keyed by the column name alone. Because the entity is not part of the key, the same
 * column name under a different entity counts as a duplicate and is dropped when added. Items
 * copies the values into an array in the dictionary's enumeration order. Clone builds a new
 * collection of copied column objects.
 */
using System.Collections.Generic;


namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// A helper class for defining column names that should not be transformed.
    /// </summary>
    public class NonTransformColumn
    {
        private string entityName;
        private string columnName;
        private int dataType;

        public NonTransformColumn(string entityName, string columnName, int dataType)
        {
            this.entityName = entityName;
            this.columnName = columnName;
            this.dataType = dataType;
        }

        public string ColumnName
        {
            get { return columnName; }
        }

        public string FullColumnName
        {
            get { return entityName + "." + columnName; }
        }

        public int DataType
        {
            get { return dataType; }
        }

        public NonTransformColumn Clone()
        {
            return new NonTransformColumn(entityName, columnName, dataType);
        }
    }

    public class NonTransformColumnCollection : Dictionary<string, NonTransformColumn>
    {
        public NonTransformColumnCollection()
        {

        }

        public void Add(NonTransformColumn nonTransformColumn)
        {
            // Keeping the first entry avoids the ArgumentException that Dictionary.Add would throw
            // on a repeated key. A later column with the same name is silently ignored.
            if (!ContainsKey(nonTransformColumn.ColumnName))
            {
                Add(nonTransformColumn.ColumnName, nonTransformColumn);
            }
        }

        public void Add(string entityName, string columnName, int dataType)
        {            
            Add(new NonTransformColumn(entityName, columnName, dataType));
        }

        public bool Contains(string columnName)
        {
            return ContainsKey(columnName);
        }

        public NonTransformColumn[] Items
        {
            get
            {
                NonTransformColumn[] items = new NonTransformColumn[Count];
                // The counter starts at -1 because the pre-increment below fills slot 0 first.
                int i = -1;
                foreach (KeyValuePair<string, NonTransformColumn> item in this)
                {
                    items[++i] = item.Value;
                }
                return items;
            }
        }

        public NonTransformColumnCollection Clone()
        {
            NonTransformColumnCollection nonTransformColumnCollection = new NonTransformColumnCollection();

            foreach (NonTransformColumn NonTransformCol in Items)
            {
                nonTransformColumnCollection.Add((NonTransformCol.Clone()));
            }
            
            return nonTransformColumnCollection;
        }
    }
}
