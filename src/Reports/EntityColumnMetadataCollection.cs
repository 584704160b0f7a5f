/*
 * Keeps the column metadata of one entity in a dictionary keyed by column name, plus a second
 * dictionary keyed by mnemonic. The mnemonic dictionary is built lazily on the first mnemonic
 * lookup and dropped whenever the entries change. Lookups go by name, by mnemonic, or by mnemonic
 * then name. A missing column gives back a caller default, the name itself, an empty string or
 * null, depending on the method. MarkAsStatic freezes the collection and its entries, after which
 * every method that changes entries throws through UpdateCheck.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// Contains a collection of EntityColumnMetadata read from the metadata dictionary for an entity.
    /// </summary>
    public class EntityColumnMetadataCollection
    {
        /// <summary>
        /// Fetched from PageInfoCache on every access rather than stored, so each use in
        /// GetColumnDescription makes its own GetPageInfo call.
        /// </summary>
        private PageInfo pageInfo
        {
            get { return PageInfoCache.GetPageInfo(logInfo: true); }
        }

        /// <summary>
        /// Mnemonic-to-metadata index; null means ContainsMnemonic must rebuild it, and every
        /// method that adds, removes or renames an entry resets it to null.
        /// </summary>
        private Dictionary<string, EntityColumnMetadata> mnemonicMetadata;
        private Dictionary<string, EntityColumnMetadata> collection;
        private bool isStatic;

        /// <summary>
        /// The argument is ignored; page info is read from PageInfoCache when a description is
        /// needed.
        /// </summary>
        [Obsolete("No parameter is currently required")]
        public EntityColumnMetadataCollection(PageInfo pageInfo)
            :this()
        {
        }
        public EntityColumnMetadataCollection()
        {
            collection = new Dictionary<string, EntityColumnMetadata>();
        }

        /// <summary>
        /// Passes each entry of the other collection, with the two entity ids, to the
        /// EntityColumnMetadata constructor that takes an existing column; the new collection
        /// starts non-static whatever the state of the source.
        /// </summary>
        public EntityColumnMetadataCollection(EntityColumnMetadataCollection other, string oldEntityId, string newEntityId)
            :this()
        {
            foreach (EntityColumnMetadata col in other.Items)
            {
                Add(new EntityColumnMetadata(col, oldEntityId, newEntityId));
            }
        }

        public int Count
        {
            get { return collection.Count; }
        }

        /// <summary>
        /// Guard called first by every mutator; once MarkAsStatic has run it throws
        /// WrStaticModificationException, with the result of GetCallersName(2) appended to the
        /// message.
        /// </summary>
        private void UpdateCheck()
        {
            if (IsStatic)
            {
                throw new WrStaticModificationException("Attempt to update static object. EntityColumnMetadataCollection." + WrProtectedObject.GetCallersName(2));
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if columnName is already present, unlike the
        /// single-argument overload, which skips duplicates.
        /// </summary>
        public void Add(string columnName, EntityColumnMetadata columnMetadata)
        {
            UpdateCheck();
            collection.Add(columnName, columnMetadata);
            mnemonicMetadata = null;
        }

        public void Add(EntityColumnMetadata columnMetadata)
        {
            UpdateCheck();
            // A second entry with the same ColumnName is silently dropped, so the first one added
            // wins.
            if (!collection.ContainsKey(columnMetadata.ColumnName))
            {
                Add(columnMetadata.ColumnName, columnMetadata);
            }
        }

        public void Add(string columnName, string columnType, string mnemonicName, string columnDescription, string filterColumnName, string sortAndGroupByFormula, ConditionalBoolean isVisible, FilterableType isFilterable, ConditionalBoolean isSortable)
        {
            UpdateCheck();
            // Overloads without a dateFormat argument pass an empty string for it, and all four
            // route through Add(EntityColumnMetadata), so duplicates are skipped here too.
            Add(new EntityColumnMetadata(columnName, columnType, mnemonicName, columnDescription, filterColumnName, sortAndGroupByFormula, "", isVisible, isFilterable, isSortable));
        }
        public void Add(string columnName, string columnType, string mnemonicName, string columnDescription, string filterColumnName, string sortAndGroupByFormula, string dateFormat, ConditionalBoolean isVisible, FilterableType isFilterable, ConditionalBoolean isSortable)
        {
            UpdateCheck();
            Add(new EntityColumnMetadata(columnName, columnType, mnemonicName, columnDescription, filterColumnName, sortAndGroupByFormula, dateFormat, isVisible, isFilterable, isSortable));
        }
        public void Add(string columnName, string columnType, string mnemonicName, string columnDescription, string filterColumnName, string sortAndGroupByFormula, ConditionalBoolean isVisible, FilterableType isFilterable, ConditionalBoolean isSortable, EntityColumnSource columnSource, string columnValue)
        {
            UpdateCheck();
            Add(new EntityColumnMetadata(columnName, columnType, mnemonicName, columnDescription, filterColumnName, sortAndGroupByFormula, "", isVisible, isFilterable, isSortable, columnSource, columnValue));
        }
        public void Add(string columnName, string columnType, string mnemonicName, string columnDescription, string filterColumnName, string sortAndGroupByFormula, string dateFormat, ConditionalBoolean isVisible, FilterableType isFilterable, ConditionalBoolean isSortable, EntityColumnSource columnSource, string columnValue)
        {
            UpdateCheck();
            Add(new EntityColumnMetadata(columnName, columnType, mnemonicName, columnDescription, filterColumnName, sortAndGroupByFormula, dateFormat, isVisible, isFilterable, isSortable, columnSource, columnValue));
        }

        public bool Contains(string columnName)
        {
            return collection.ContainsKey(columnName);
        }

        public void Clear()
        {
            UpdateCheck();
            collection.Clear();
            mnemonicMetadata = null;
        }

        public void Remove(string columnName)
        {
            UpdateCheck();
            collection.Remove(columnName);
            mnemonicMetadata = null;
        }

        public bool ContainsMnemonic(string mnemonicName)
        {
            // Built on the first call after any change, from the entries present at that time. Entries with an empty
            // mnemonic are left out, and for a repeated mnemonic the first one enumerated wins.
            if (mnemonicMetadata == null)
            {
                mnemonicMetadata = new Dictionary<string, EntityColumnMetadata>();
                foreach (var kvp in collection)
                {
                    EntityColumnMetadata eoc = kvp.Value;
                    if (!String.IsNullOrEmpty(eoc.MnemonicName) && !mnemonicMetadata.ContainsKey(eoc.MnemonicName))
                    {
                        mnemonicMetadata.Add(eoc.MnemonicName, eoc);
                    }
                }
            }
            // ContainsKey throws ArgumentNullException for a null mnemonicName.
            return mnemonicMetadata.ContainsKey(mnemonicName);
        }

        /// <summary>
        /// With isMnemonic the name is tried first as a mnemonic and then as a column name, so X
        /// finds a column whose mnemonic is X before a column named X; without it only the column
        /// name is used, and null comes back when nothing matches.
        /// </summary>
        public EntityColumnMetadata GetMetadata(string columnName, bool isMnemonic)
        {
            if (isMnemonic)
            {
                if (ContainsMnemonic(columnName))
                {
                    // ContainsMnemonic has just built mnemonicMetadata, so it is non-null at this
                    // point.
                    return mnemonicMetadata[columnName];
                }
                else
                {
                    return Contains(columnName) ? collection[columnName] : null;
                }
            }
            else
            {
                return Contains(columnName) ? collection[columnName] : null;
            }
        }

        /// <summary>
        /// Items and Values behave the same: each call returns a new array in dictionary
        /// enumeration order, so changing the array leaves the collection alone, though the
        /// metadata objects themselves are shared.
        /// </summary>
        public EntityColumnMetadata[] Items
        {
            get { return collection.Values.ToArray(); }
        }

        public EntityColumnMetadata[] Values
        {
            get { return collection.Values.ToArray(); }
        }

        /// <summary>
        /// Returns a fresh list ordered by ColumnName ignoring case, using the comparer below.
        /// </summary>
        public List<EntityColumnMetadata> SortedItems
        {
            get
            {
                List<EntityColumnMetadata> sortedItems = new List<EntityColumnMetadata>(Items);
                sortedItems.Sort(new EntityColumnMetadataComparer());
                return sortedItems;
            }
        }

        public bool IsStatic { get { return isStatic; } }

        /// <summary>
        /// One-way, since nothing clears isStatic; existing entries are marked too, and because Add
        /// now throws, no unmarked entry can join later.
        /// </summary>
        public void MarkAsStatic()
        {
            isStatic = true;
            foreach (EntityColumnMetadata ecm in collection.Values)
            {
                ecm.IsStatic = true;
            }
        }

        /// <summary>
        /// Orders by ColumnName with the case-insensitive, culture-sensitive String.Compare,
        /// reduced to -1, 0 or 1; for example Amount sorts before balance, and ID compares equal to
        /// Id.
        /// </summary>
        internal class EntityColumnMetadataComparer : IComparer<EntityColumnMetadata>
        {
            public int Compare(EntityColumnMetadata x, EntityColumnMetadata y)
            {
                if (String.Compare(x.ColumnName, y.ColumnName, true) > 0)
                {
                    return 1;
                }
                else if (String.Compare(x.ColumnName, y.ColumnName, true) < 0)
                {
                    return -1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Falls back to the column name itself when the column is unknown or has no mnemonic; a
        /// column CustId with mnemonic Customer gives Customer, while an unknown name comes back
        /// unchanged.
        /// </summary>
        public string GetColumnMnemonic(string columnName)
        {
            if (!Contains(columnName))
            {
                return columnName;
            }
            EntityColumnMetadata ec = collection[columnName];
            return (String.IsNullOrEmpty(ec.MnemonicName)) ? columnName : ec.MnemonicName;
        }

        /// <summary>
        /// Matches the name as a mnemonic first and then as a column name, and passes the stored
        /// ColumnDescription to the language dictionary. Returns its Tooltip or, when that is
        /// empty, the raw description; null when the name matches neither.
        /// </summary>
        public string GetColumnDescription(string columnName)
        {
            pageInfo.LoadLanguageDict();

            if (ContainsMnemonic(columnName))
            {
                var description = pageInfo.LanguageDict.GetInfo(mnemonicMetadata[columnName].ColumnDescription, true).Tooltip;
                return String.IsNullOrEmpty(description) ? mnemonicMetadata[columnName].ColumnDescription : description;
            }
            else
            {
                if (Contains(columnName))
                {
                    var description = pageInfo.LanguageDict.GetInfo(collection[columnName].ColumnDescription, true).Tooltip;
                    return String.IsNullOrEmpty(description) ? collection[columnName].ColumnDescription : description;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns defaultDataType for an unknown column or for one whose ColumnType is null or
        /// empty.
        /// </summary>
        public string GetDataType(string columnName, string defaultDataType)
        {
            if (!Contains(columnName))
            {
                return defaultDataType;
            }
            EntityColumnMetadata ec = collection[columnName];
            return (String.IsNullOrEmpty(ec.ColumnType)) ? defaultDataType : ec.ColumnType;
        }

        /// <summary>
        /// Null here means the column is unknown; a known column returns its ColumnSource as
        /// stored.
        /// </summary>
        public EntityColumnSource? GetColumnSource(string columnName)
        {
            if (!Contains(columnName))
            {
                return null;
            }
            EntityColumnMetadata ec = collection[columnName];
            return ec.ColumnSource;
        }

        /// <summary>
        /// Never returns null: an unknown column and an empty filter name both give an empty
        /// string.
        /// </summary>
        public string GetFilterColumnName(string columnName)
        {
            if (!Contains(columnName))
            {
                return "";
            }
            EntityColumnMetadata ec = collection[columnName];
            return (String.IsNullOrEmpty(ec.FilterColumnName)) ? "" : ec.FilterColumnName;
        }

        /// <summary>
        /// An existing column gets the alias as its mnemonic and the mnemonic index is dropped; an
        /// unknown column is added with the alias as mnemonic, empty strings for every other text
        /// field and Default for the three flags.
        /// </summary>
        public void SetColumnAlias(string columnName, string alias)
        {
            UpdateCheck();
            if (Contains(columnName))
            {
                collection[columnName].MnemonicName = alias;
                mnemonicMetadata = null;
            }
            else
            {
                Add(columnName, "", alias, "", "", "", "", ConditionalBoolean.Default, FilterableType.Default, ConditionalBoolean.Default);
            }
        }

        /// <summary>
        /// Direct dictionary lookup by column name only; mnemonics are not consulted.
        /// </summary>
        public bool TryGetValue(string columnName, out EntityColumnMetadata value)
        {
            return collection.TryGetValue(columnName, out value);
        }
    }
}
