/*
 * Keeps DataTable schemas per entity key in memory, copying on add and on get so callers never
 * share a cached table.
 */
using System.Collections.Generic;
using System.Data;

namespace QuaneVo.Api.Data
{
    public class SchemaCache
    {
        public bool ContainsSchema(string entityKey)
        {
            return cache.ContainsKey(entityKey);
        }

        public void AddSchema(string entityKey, DataTable schema)
        {
            // An existing key keeps its first schema; later adds are ignored.
            if (!ContainsSchema(entityKey)) {
                cache.Add(entityKey, schema.Copy());
            }
        }

        public DataTable GetSchema(string entityKey)
        {
            // Throws KeyNotFoundException for an unknown key, so check ContainsSchema first.
            return cache[entityKey].Copy();
        }

        public void Clear()
        {
            cache.Clear();
        }

        #region Private members 

        private Dictionary<string, DataTable> cache = new Dictionary<string, DataTable>();

        #endregion
    }
}
