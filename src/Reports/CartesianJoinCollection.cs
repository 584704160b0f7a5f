/*
 * Holds a deduplicated list of one-to-many entity join rules for a report page and moves them
 * between a DataSet table and memory, converting entity ids to mnemonics on load and back again on
 * save. Entries are keyed by their one-entity and many-entity name pair, which GetItem, Add,
 * Validate and the must-have-row lookups all rely on. Validate prunes entries against the report's
 * own join list and its entities, and SetUserParams copies the must-have-row flag from that list.
 * GetJoinType turns the must-have-row flags of two data builders into an inner, left, right or
 * full outer join.
 */
using System;
using System.Data;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Reports
{
    public class CartesianJoinCollection : List<CartesianJoin>
    {
        /// <summary>
        /// Supplies the id-to-mnemonic conversion used by LoadData and SaveData, and the report
        /// definition that Validate checks against.
        /// </summary>
        private PageInfo pageInfo;

        public CartesianJoinCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Hides List.Add so that an entry whose one and many entity names both match an existing
        /// entry is silently dropped; calls made through a List&lt;CartesianJoin&gt; reference skip
        /// this check.
        /// </summary>
        public new void Add(CartesianJoin item)
        {
            if (GetItem(item) == null)
            {
                base.Add(item);
            }
        }

        /// <summary>
        /// Orders by one-entity name only, which EndGroups relies on; List.Sort is not stable, so
        /// joins sharing a one-entity name may change their relative order.
        /// </summary>
        public void Sort()
        {
            base.Sort(new CaresianJoinComparer());
        }

        public void LoadData(DataSet ds)
        {
            if (ds == null)
            {
                return;
            }

            // Replaces any previous contents; a null DataSet returns before this point and leaves
            // the current entries in place.
            this.Clear();

            //  cartesian joins

            DataTable dt = ds.Tables["cartesianjoin"];
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    CartesianJoin join = new CartesianJoin();
                    // The table stores entity ids, so each is turned into a mnemonic before the
                    // join is built, and the deduplicating Add drops any repeated name pair.
                    join.OneEntityName = pageInfo.GetMnemonicFromId(dr["one_entity_name"].ToString());
                    join.ManyEntityName = pageInfo.GetMnemonicFromId(dr["many_entity_name"].ToString());
                    join.MustHaveRow = Convert.ToBoolean(dr["must_have_row"]);
                    Add(join);
                }
            }
        }

        /// <summary>
        /// Appends one row per entry to the existing table without clearing it, converting
        /// mnemonics back to the ids that LoadData expects.
        /// </summary>
        public void SaveData(DataSet ds)
        {
            //  cartesian joins                

            DataTable dt = ds.Tables["cartesianjoin"];
            foreach (CartesianJoin join in this)
            {
                DataRow dr2 = dt.NewRow();
                dr2["one_entity_name"] = pageInfo.GetIdFromMnemonic(join.OneEntityName);
                dr2["many_entity_name"] = pageInfo.GetIdFromMnemonic(join.ManyEntityName);
                dr2["must_have_row"] = join.MustHaveRow;
                dt.Rows.Add(dr2);
            }
        }

        public void Validate(bool removeStaleData)
        {
            if (Count == 0)
            {
                return;
            }

            //  get master join list from the report definition

            CartesianJoinCollection reportJoins = pageInfo.Report.CreateCartesianJoinCollection();
           
            // Removals are collected first because removing from the list inside its own foreach
            // would throw InvalidOperationException.
            List<CartesianJoin> removeList = new List<CartesianJoin>();

            foreach (CartesianJoin cartesianJoin in this)
            {
                // An entry is dropped when its flag is off, when either entity no longer exists in
                // the report, or when the report's master join list has no entry with the same
                // name pair.
                if (!cartesianJoin.MustHaveRow
                    || pageInfo.Report.Entities.GetEntity(cartesianJoin.OneEntityName, false, true) == null
                    || pageInfo.Report.Entities.GetEntity(cartesianJoin.ManyEntityName, false, true) == null
                    || reportJoins.GetItem(cartesianJoin) == null)
                {
                    removeList.Add(cartesianJoin);
                }
            }

            foreach (CartesianJoin join in removeList)
            {
                this.Remove(join);
            }
        }

        /// <summary>
        /// Linear search on the name pair only; MustHaveRow plays no part in matching, and null
        /// means no match.
        /// </summary>
        public CartesianJoin GetItem(CartesianJoin join)
        {
            foreach (CartesianJoin tmp in this)
            {
                if (tmp.OneEntityName == join.OneEntityName
                    && tmp.ManyEntityName == join.ManyEntityName)
                {
                    return tmp;
                }
            }
            return null;
        }

        /// <summary>
        /// Each entry takes the flag of the matching entry in reportJoins, or false when
        /// reportJoins has no such entry.
        /// </summary>
        public void SetUserParams(CartesianJoinCollection reportJoins)
        {
            foreach (CartesianJoin userCartesianJoin in this)
            {
                userCartesianJoin.MustHaveRow = reportJoins.GetMustHaveRow(userCartesianJoin);
            }
        }

        private bool GetMustHaveRow(CartesianJoin join)
        {
            CartesianJoin cartesianJoin = GetItem(join);
            return (cartesianJoin != null && cartesianJoin.MustHaveRow);
        }

        /// <summary>
        /// Returns the index of the cartesian joins that end each cartesian product
        /// </summary>
        public int[] EndGroups
        {
            get
            {
                if (Count == 0)
                {
                    return new int[0];
                }

                List<int> ends = new List<int>();

                // Needs the list sorted by one-entity name first; for names A, A, B, C, C the loop
                // records 1 when B appears and 2 when C appears, then the final index 4 is added
                // after the loop, giving [1, 2, 4].
                string lastEnt = this[0].OneEntityName;
                for (int cacheI = 1; cacheI < Count; cacheI++)
                {
                    if (this[cacheI].OneEntityName != lastEnt)
                    {
                        ends.Add(cacheI - 1);
                        lastEnt = this[cacheI].OneEntityName;
                    }
                }
                ends.Add(Count - 1);

                return ends.ToArray();
            }
        }

        public JoinType GetJoinType(ExecuteDataBuilderData data1, ExecuteDataBuilderData data2)
        {           
            // The second builder's join entity name wins; the first builder's name is used only
            // when the second is null.
            string dataJoinEntityName = data2.dataJoinEntityName == null ? data1.dataJoinEntityName : data2.dataJoinEntityName;
            bool hasRow1 = GetDataMustHaveRow(data1, dataJoinEntityName);
            bool hasRow2 = GetDataMustHaveRow(data2, dataJoinEntityName);

            // Each side counts as required when any of its cartesian many-entities has a
            // must-have-row join; for example, a required first side with an optional second side
            // gives LeftOuter, and neither required gives FullOuter.
            if (hasRow1 && hasRow2)
            {
                return JoinType.Inner;
            }
            else if (hasRow1 && !hasRow2)
            {
                return JoinType.LeftOuter;
            }
            else if (!hasRow1 && hasRow2)
            {
                return JoinType.RightOuter;
            }
            else
            {
                return JoinType.FullOuter;
            }
        }
        private bool GetDataMustHaveRow(ExecuteDataBuilderData data, string oneEntityName)
        {
            // Each probe join pairs the given one-entity with one many-entity name from the
            // builder and is matched by name pair through GetItem.
            foreach (string manyEntityName in data.GetCartesianManyEntityNames(oneEntityName))
            {
                if (GetMustHaveRow(new CartesianJoin(oneEntityName, manyEntityName)))
                {
                    return true;
                }
            }
            return false;
        }

        private class CaresianJoinComparer : IComparer<CartesianJoin>
        {
            #region IComparer<CartesianJoin> Members

            /// <summary>
            /// Compares only the one-entity names with string.CompareTo, which is
            /// culture-sensitive; many-entity names are ignored, so two joins with the same
            /// one-entity compare equal.
            /// </summary>
            public int Compare(CartesianJoin joinX, CartesianJoin joinY)
            {
                if (joinX.OneEntityName.CompareTo(joinY.OneEntityName) > 0)
                {
                    return 1;
                }
                else if (joinX.OneEntityName.CompareTo(joinY.OneEntityName) < 0)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }

            #endregion
        }
    }
}
