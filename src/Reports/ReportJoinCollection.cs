using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Xml;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// Represents a collection of Join objects.
    /// </summary>
    public class ReportJoinCollection : IEnumerable<Join>
    {
        /// <summary>
        /// private field for the pageInfo property
        /// </summary>
        private PageInfo _pageInfo;
        /// <summary>
        /// pageInfo protects simulates a required field. If it is NULL and is used anywhere besides deserialization, then we have a bug somewhere
        /// </summary>
        private PageInfo pageInfo
        {
            get
            {
                if (this._pageInfo == null)
                    //This should never happen unless this instance was created by way of a deserializer.  If not then we have a bug somewhere
                    throw new Exception("ReportJoinCollection: pageInfo is NULL. Should only happen if this instance was created via deserialization");
                else
                    return this._pageInfo;
            }
            set
            {
                this._pageInfo = value;
            }
        }
        /// <summary>
        /// List to hold all of the Join objects for this collection.
        /// </summary>
        private List<Join> joinList = new List<Join>();
        /// <summary>
        /// This parameterless constructor is intended only for deserializtion process
        /// </summary>
        /// <remarks>
        /// If this constructor is used in any other way than to support the deserialization process
        /// you are headed for trouble
        /// </remarks>
        [Obsolete("This parameterless constructor is intended only for deserializtion process")]
        public ReportJoinCollection()
        {
        }
        /// <summary>
        /// Constructor that takes the main pageInfo object
        /// </summary>
        /// <param name="pageInfo"></param>
        public ReportJoinCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }
        /// <summary>
        /// Another Constructor takes the main pageInfo object along with a collection of Joins.
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="joins"></param>
        public ReportJoinCollection(PageInfo pageInfo, Join[] joins) : this(pageInfo)
        {
            this.AddRange(joins);
        }

        /// <summary>
        /// Takes a <b>DataSet</b> that represents a report XML, parses the data and populates the colllection.
        /// </summary>
        /// <param name="ds"><see cref="DataSet"/></param>
		public void LoadData(DataSet ds)
		{
            if (ds == null)
                return;
			// Clearing first makes a reload replace the collection; a null data set returns before
			// this and leaves the existing joins untouched.
			this.Clear();

            // tables
            DataTable joinTable = ds.Tables["join"];
            if (joinTable != null)
            {
                // Runs only when a join table exists, so a data set without joins skips the hook
                // entirely.
                ValidateDataSource();

                // joins
                foreach (DataRow row in joinTable.Rows)
                    this.Add(new Join(this.pageInfo, row, true));

                // Mnemonics are set after every join is added, so each column reference resolves
                // against the complete loaded collection.
                SetColumnMnemonics();		            
            }
		}
        /// <summary>
        /// This method sets the column mnemonic for each column reference
        /// </summary>
        public void SetColumnMnemonics()
        {
            foreach (Join join in this)
                join.JoinColumns.SetColumnMnemonics();
        }

        /// <summary>
        /// Hook for validating the source tables before the joins are loaded; currently performs no checks.
        /// </summary>
        private void ValidateDataSource()
        {
        }
        /// <summary>
        /// Validates the join collection to insure that the
        /// tables and the columns within them still exist in
        /// the database.
        /// </summary>
        public void Validate(bool removeStaleData)
        {
			// When removeStaleData is true the method returns at once, so no join is checked,
			// repaired or removed in that mode.
			if (removeStaleData)
				return;
            // Joins are collected first and removed after the loop, because removing inside the
            // foreach would break the enumerator of the backing list.
            List<Join> removeList = new List<Join>();
            foreach (Join join in this)
            {
                // A join whose from entity is missing is dropped even if its to entity is also
                // missing; only one error is reported per join.
                if (!join.HasValidFromEntity || this.pageInfo.Report.Entities.GetEntity(join.EntityFromName, false, true) == null)
                {
                    this.pageInfo.Report.ValidationErrors.Add(
                        new ReportValidationError(ReportValidationErrorType.JoinDataObjectNotFound, join.EntityFromId));
                    removeList.Add(join);
                }
                else if (!join.HasValidToEntity || this.pageInfo.Report.Entities.GetEntity(join.EntityToName, false, true) == null)
                {
                    this.pageInfo.Report.ValidationErrors.Add(
                        new ReportValidationError(ReportValidationErrorType.JoinDataObjectNotFound, join.EntityToId));
                    removeList.Add(join);
                }
                else if (join.JoinColumns.IsInvalid(this.pageInfo.Report.Entities))
                {
					//see if there is a join between the two entities
					Join allJoinsJoin = this.pageInfo.Report.AllJoins.GetItem(join.EntityFromName, join.EntityToName, false, false);
					// Stale columns can be repaired only when the report's full join list still
					// holds a join between the same two entities in the same direction.
					if(allJoinsJoin == null)
					{
						this.pageInfo.Report.ValidationErrors.Add(
						new ReportValidationError(ReportValidationErrorType.JoinNotFound,
							join.EntityFromName, join.EntityToName));
						removeList.Add(join);
					}
					else
					{
						//fix the stale data from the setup layer
						join.JoinColumns.Clear();
						// A clone is assigned so later edits to this join's columns do not change
						// the join held in the report's full join list.
						join.JoinColumns = allJoinsJoin.JoinColumns.Clone();

						//we can repair this join, so just add the warning
						this.pageInfo.Report.ValidationErrors.Add(
						new ReportValidationError(ReportValidationErrorType.JoinDataFieldNotFound,
							join.EntityFromName, join.EntityToName));
					}
                }
            }
            foreach (Join join in removeList)
            {
                this.Remove(join);
            }
        }

        /// <summary>
        /// Gets a particular Join object
        /// </summary>
        /// <param name="fromEntityName"></param>
        /// <param name="toEntityName"></param>
        /// <param name="swapSearch">True to attempt a swap search</param>
        /// <returns><see cref="Join"/></returns>
        public Join GetItem(string fromEntityName, string toEntityName, bool swapSearch)
        {
            foreach(Join join in this)
            {
                // With swapSearch false only an exact from/to match counts; the first matching
                // join in list order wins.
                if(
                    (join.EntityFromName == fromEntityName && join.EntityToName == toEntityName) 
                    ||
                    (swapSearch && join.EntityFromName == toEntityName && join.EntityToName == fromEntityName)
                )
                {
                    return join;
                }
            }
            return null;
        }
      
        /// <summary>
        /// Gets particular Join object returning a clone in the situations it has to reverse the join. Use this method if you want to
        /// get a specific join with exact order specified. If no exact join is found, it looks for reversed join and clones it before returning.
        /// We do not want to return the join itself if it needs to be reversed as this can cause problems down the road if we later change the original
        /// join thinking it has not been reversed.
        /// </summary>
        /// <param name="fromEntityName"></param>
        /// <param name="toEntityName"></param>
        /// <returns></returns>
        public Join GetAndReverseItem(string fromEntityName, string toEntityName)
        {
            foreach(Join join in this)
            {
                if (join.EntityFromName == fromEntityName && join.EntityToName == toEntityName)
                {
                    // An exact-direction match is returned as the stored instance, so callers may
                    // change the collection's own join through it.
                    return join;
                }
                else if (join.EntityFromName == toEntityName && join.EntityToName == fromEntityName)
                {
                    // The reversed copy comes from a clone, so the stored join keeps its
                    // direction.
                    return join.Clone().ReverseJoin();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true if entity has a join to any other table
        /// </summary>
        /// <param name="entityName"></param>
        /// <returns></returns>
        public bool IsEntityJoined(string entityName)
        {
            foreach(Join join in this)
            {
                if(join.EntityFromName == entityName || join.EntityToName == entityName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the joins order so that the base table is always in the "first" position
        /// </summary>
        /// <param name="baseEntityName"></param>
        public void ValidateJoinOrder(string baseEntityName)
        {
            // Count is re-read on every pass because ChangeJoinPosition removes and reinserts
            // items inside this loop.
            for(int i=0; i<this.Count; i++)
            {
                Join join = this[i];
                if(join.EntityToName == baseEntityName)
                {
                    // After this reversal every join that touches the base entity has it on the
                    // from side.
                    join.ReverseJoin();
                }
                // A join moved to index 0 pushes the earlier items down by one; the loop index
                // keeps counting, so an item can be skipped or visited twice.
                if(i>0 && join.EntityFromName == baseEntityName)
                {
                    ChangeJoinPosition(join, 0);
                }
            }
            // The second pass then orders the remaining joins so each one links to something
            // before it.
            this.ValidateJoinOrder();    //recursively fix the ordering
        }

        /// <summary>
        /// Sets the joins order so that each subsequent From property should relate to a previous To or From property.
        /// </summary>
        public void ValidateJoinOrder()
        {
            // Zero or one join is already in a valid order.
            if(this.Count <= 1)
                return;
            // Slot i is filled with the first join at or after i that shares an entity with any
            // join in slots 0 to i-1; if none is found the slot stays as it is.
            for(int i=1; i<this.Count; i++)
            {
                for(int j=i; j<this.Count; j++)
                {
                    Join join = this[j];
                    bool foundMatch = false;
                    //search through items in the pathway up to this index
                    for(int k=0; k<i; k++)
                    {
                        Join checkItem = this[k];
                        if(join.EntityToName == checkItem.EntityFromName || join.EntityToName == checkItem.EntityToName)
                        {
                            // The join is reversed so its from side is the entity already present
                            // earlier in the chain; e.g. with A->B placed, C->B becomes B->C.
                            join.ReverseJoin();
                            foundMatch = true;
                            break;
                        }
                        else if(join.EntityFromName == checkItem.EntityFromName || join.EntityFromName == checkItem.EntityToName)
                        {
                            foundMatch = true;
                            break;
                        }
                    }
                    if(foundMatch)
                    {
                        ChangeJoinPosition(join, i);
                        break;
                    }
                }
            }
        }
      
        /// <summary>
        /// Changes the position Join object within the collection.
        /// </summary>
        /// <param name="join"><see cref="Join"/></param>
        /// <param name="newIdx"></param>
        private void ChangeJoinPosition(Join join, int newIdx)
        {
            // Remove then Insert can shift the target slot by one when the join currently sits
            // before newIdx.
            this.Remove(join);
            this.Insert(newIdx, join);
        }

        /// <summary>
        /// Returns whether or not there is a join pathway between the two specified entity names
        /// </summary>
        /// <param name="entityName1"></param>
        /// <param name="entityName2"></param>
        /// <returns></returns>
        public bool IsJoinPathway(string entityName1, string entityName2)
        {
            // Search uses reverseJoinIfNeeded = false, so this check never changes the direction
            // of any stored join.
            return this.GetJoinPathway(entityName1, entityName2, false) != null;
        }

        /// <summary>
        /// Returns the shortest join pathway between the two specified entities.  This method must take into account
        /// that two entity paths are not merely the distance between them.  It must also take into account the number
        /// of additional entities that are joined in along the way.
        /// </summary>
        /// <param name="entityFromName"></param>
        /// <param name="entityToName"></param>
        /// <returns></returns>
        public Join[] GetShortestJoinPathway(string entityFromName, string entityToName)
        {
            // The search is depth-first and returns the first path it finds, not the shortest;
            // rotating which join comes first gives a different first path, and the shortest of
            // these is kept.
            Join[] shortestJoinPath = null;

            //we have to shift the joins to enumerate the possible pathways based upon different "first" joins in the list.
            for (int i=0; i<this.Count; i++)
            {
                //check the join path
                Join[] thisJoinPath = this.GetJoinPathway(entityFromName, entityToName, true);
                
                //see if the array length is shorter than the current
                if (thisJoinPath != null && (shortestJoinPath == null || thisJoinPath.Length < shortestJoinPath.Length))
                    shortestJoinPath = thisJoinPath;

                //shift the first item to the last position (move to the end of the list)
                Join firstJoin = this[0];
                // After Count rotations every join is back in its original position, so only the
                // directions can have changed.
                this.RemoveAt(0);
                this.Add(firstJoin);
            }
            // Null means no pathway was found from any starting order, which includes the case of
            // an empty collection.
            return shortestJoinPath;
        }
      
        //snag for the recusive method
        private class PathwayJoinCollection : List<Join>
        {
            /// <summary>
            /// addedJoins holds the joins on the current path, in the order they were taken.
            /// </summary>
            public List<Join> addedJoins = new List<Join>();
            public PathwayJoinCollection(ReportJoinCollection joins)
            {
                foreach (Join join in joins)
                    this.Add(join);
            }
            /// <summary>
            /// Each step in the search builds a new copy, so a dead-end branch leaves its parent's
            /// remaining and added lists unchanged.
            /// </summary>
            public PathwayJoinCollection(PathwayJoinCollection joins, Join removeJoin)
            {
                foreach (Join join in joins)
                    this.Add(join);
                this.addedJoins.AddRange(joins.addedJoins);
                // Taking the join out of the remaining list stops a join from being used twice and
                // so stops endless cycles in the recursion.
                this.Remove(removeJoin);
                this.addedJoins.Add(removeJoin);
            }
        }
      
        /// <summary>
        /// Returns the join pathway between the two entities.  If they are directly connected
        /// then the collection will only have one member.  Otherwise it should return the joins
        /// needed to link them.  If null is returned then the two entities do not 
        /// have a join pathway between them.
        /// </summary>
        /// <param name="entityFromName"></param>
        /// <param name="entityToName"></param>
        /// <param name="reverseJoinIfNeeded">Reverse joins when a "from" entity is not available in a Join</param>
        /// <returns></returns>
        public Join[] GetJoinPathway(string entityFromName, string entityToName, bool reverseJoinIfNeeded)
        {
            //first see if the two entities are directly connected, as this will be very fast
            if(entityFromName == entityToName)
            {
                //do nothing. it this happens we'll return a null since there's no join pathway for the same entities
            }
            else
            {
                // The search works on a copy of the list, but the copy holds the same Join
                // instances, so reversals still reach this collection's joins.
                PathwayJoinCollection joins = this.GetJoinPathwayRecursive(new PathwayJoinCollection(this), entityFromName, entityToName, reverseJoinIfNeeded);

                if(joins != null)
                {
                    // Only the joins along the path are returned; the joins left unused by the
                    // search are discarded.
                    return joins.addedJoins.ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// Forward parse to follow each join to see if it eventually leads to the second entity.  
        /// Pass each join to take into account joins "to" multiple different entities.
        /// </summary>
        /// <param name="joins"></param>
        /// <param name="entityName1"></param>
        /// <param name="entityName2"></param>
        private PathwayJoinCollection GetJoinPathwayRecursive(PathwayJoinCollection joins, string entityName1, string entityName2, bool reverseJoinIfNeeded)
        {
            // Joins are tried in list order, which is why the order of the collection decides
            // which path is found first.
            for(int i=0; i<joins.Count; i++)
            {
                Join join = joins[i];
                string linkEntityName;
                //get entity pair from the join
                if(join.EntityFromName == entityName1)
                {
                    linkEntityName = join.EntityToName;
                }
                else if(join.EntityToName == entityName1)
                {
                    linkEntityName = join.EntityFromName;
                    if(reverseJoinIfNeeded)
                    {
                        // The reversal keeps the path's joins pointing from start to end, e.g.
                        // path A to C via a stored C->B becomes B->C.
                        join.ReverseJoin();
                    }
                }
                else
                {
                    // A join touching neither end of the current link cannot extend the path from
                    // here.
                    continue;   //this join does not apply to any of the entities, so skip this one
                }
                //remove usage of this join
                PathwayJoinCollection possibleJoins = new PathwayJoinCollection(joins, join);
							
                //check to see if we've reached the final destination
                if(linkEntityName == entityName2)
                {
                    return possibleJoins;
                }
                else
                {
                    //parse again to find the destination entity
                    possibleJoins = this.GetJoinPathwayRecursive(possibleJoins, linkEntityName, entityName2, reverseJoinIfNeeded);
                    if(possibleJoins != null)
                    {
                        return possibleJoins;
                    }
                }
            }
            // Null tells the caller that this branch does not reach the destination entity.
            return null;
        }

        /// <summary>
        /// Returns the parent entities that are one to many with the specified entity
        /// </summary>
        /// <param name="entityName"></param>
        /// <returns></returns>
        public KeyColumnCollection GetOneToManyJoins(string entityName)
        {
            KeyColumnCollection entityCols = new KeyColumnCollection();

            foreach(Join join in this)
            {
                // The join's from-side key columns are used when the named entity is on its from
                // side.
                if(join.EntityFromName == entityName && pageInfo.SetupData.Joins.IsOneToMany(entityName, join.EntityToName))
                {
                    foreach(KeyColumn column in join.JoinColumns.FromColumns)
                        entityCols.Add(entityName, column.KeyName);
                }
                // The join's to-side key columns are used when the named entity is on its to side;
                // a join that matches both tests adds both sets.
                if(join.EntityToName == entityName && pageInfo.SetupData.Joins.IsOneToMany(entityName, join.EntityFromName))
                {
                    foreach(KeyColumn column in join.JoinColumns.ToColumns)
                        entityCols.Add(entityName, column.KeyName);
                }
            }
            return entityCols;
        }

        /// <summary>
        /// Returns an array of joins containing the specified entity as a "from" or a "to"
        /// </summary>
        /// <param name="entityName"></param>
        public Join[] GetJoinsByEntity(string entityName)
        {
            List<Join> joins = new List<Join>();
            foreach(Join join in this)
            {
                if(join.EntityFromName == entityName || join.EntityToName == entityName)
                {
                    joins.Add(join);
                }
            }
            return joins.ToArray();
        }

        /// <summary>
        /// Saves a Report object to the passed <see cref="DataSet"/> 
        /// </summary>
        /// <param name="ds"></param>
        public void SaveData(DataSet ds)
        {
            foreach (Join join in this)
            {
                join.SaveData(ds, true);
            }
        }

        /// <summary>
        /// Saves the entire joins collection to a json string.  This method is used by the end-user to transfer one join collection
        /// to another, such as when the designer designs a role that's based upon the same pageinfo.  This way one can retain the 
        /// pageInfo variables such as PageInfo.Data
        /// </summary>
        /// <returns></returns>
        public string SaveToJson()
        {
            // The full report schema is used so that Join.SaveData has the tables it writes into;
            // only the join rows are filled.
            DataSet ds = Report.GetReportSchema();
            this.SaveData(ds);
            return Json.Serialize(ds.GetXml(), false, Json.Encoding.None);
        }

        /// <summary>
        /// Loads a join collection from the json string that was saved previously with ReportJoinCollection.SaveToJson()
        /// </summary>
        /// <param name="jsonStr"></param>
        public void LoadFromJson(string jsonStr)
        {
            String xml = (string)Json.Deserialize(jsonStr, typeof(string), false);
            DataSet ds = new DataSet();
            XmlTextReader reader = new XmlTextReader(new StringReader(xml));
            // DTD processing is ignored and no resolver is set, so the XML cannot pull in external
            // entities or documents.
            reader.DtdProcessing = DtdProcessing.Ignore;
            reader.XmlResolver = null;
            ds.ReadXml(reader);
            // LoadData clears the collection first, so loading replaces the current joins instead
            // of merging with them.
            this.LoadData(ds);
        }
        /// <summary>
        /// Copy the Join library from the passed ReportJoinCollection
        /// </summary>
        /// <param name="joins"></param>
        public void Copy(ReportJoinCollection joins)
        {
            this.Clear();
            // AddRange does not clone, so after this call both collections share the same Join
            // instances.
            this.AddRange(joins);
        }
        #region deprecated

        /// <summary>
        /// This method finds the join pathway between the passed entities that have the fewest number of joins between them.
        /// </summary>
        /// <param name="entities"></param>
		[Obsolete("Deprecated. Use ReportJoinCollection.GetJoinPathway")]
        public static ReportJoinCollection GetJoinPathwayOld(PageInfo pageInfo, ReportEntityCollection entities, string categoryName = null)
        {
            // Fewer than two entities need no joins, so an empty collection is returned instead of
            // null.
            if (entities.Count < 2)
                return new ReportJoinCollection(pageInfo);
            

            //get the joins by entity category.  Ignore joins whose Category is blank.
            ReportJoinCollection joins = new ReportJoinCollection(pageInfo);
            foreach (Join join in pageInfo.SetupData.Joins)
            {
                // Joins with a blank category are kept under every category filter.
                if (categoryName == null || join.Category == "" || join.Category == categoryName)
                    joins.Add(join);
            }
            List<Join> combinedPathway = new List<Join>();


            //iterate over all of the entities and see if there's a join pathway between them
            for (int i = 0; i < entities.Count - 1; i++)
            {
                for (int j = i + 1; j < entities.Count; j++)
                {
                    //see what the join pathway is between these two entities
                    Join[] entityJoins = joins.GetShortestJoinPathway(entities[i].Name, entities[j].Name);
                    if (entityJoins == null)
                    {   //no pathway was found for these two entities, so no joins are needed.
                        // One unconnected pair of entities makes the whole result null, even when
                        // other pairs are connected.
                        return null;
                    }
                    else
                    {
                        ReportJoinCollection pathwayJoins = new ReportJoinCollection(pageInfo, entityJoins);
                        //see if the join pathway includes any of the other entities from the report definition.  If it does not, then include it in the combined pathway collection
                        bool otherEntityFound = false;
                        foreach (Entity entity in entities)
                        {
                            // A path running through a third report entity is left out, on the
                            // basis that the shorter pairs involving that entity already cover it.
                            if (entity.Name != entities[i].Name && entity.Name != entities[j].Name && pathwayJoins.IsEntityJoined(entity.Name))
                            {
                                otherEntityFound = true;
                                break;
                            }
                        }
                        if (!otherEntityFound)
                        {
                            foreach(Join pathwayJoin in entityJoins)
                            {
                                // Contains compares by reference, so a join is only counted as
                                // shared when it is the same instance.
                                if (!combinedPathway.Contains(pathwayJoin))
                                    combinedPathway.Add(pathwayJoin);
                            }
                        }
                    }
                }
            }

            //don't return a collection if no pathways were found
            if (combinedPathway.Count == 0)
                return null;

            //sort the joins by their weight so that we remove the heavier ones first
            combinedPathway.Sort(new Comparison<Join>(new JoinWeightComparer().Compare));

            //attempt to remove each join from the collection to shrink the collection size, while maintaining valid pathways
            for (int i = combinedPathway.Count - 1; i >= 0; i--)
            {
                //create a new joins collection and attempt to remove this join from the collection
                List<Join> newCombinedPathway = new List<Join>(combinedPathway);
                // With the list sorted by descending weight, walking from the end tries removing
                // the lightest joins first.
                newCombinedPathway.RemoveAt(i);

                //see if the pathway still functions with this join removed
                ReportJoinCollection newPathwayCollection = new ReportJoinCollection(pageInfo, newCombinedPathway.ToArray());
                Entity firstEntity = entities[0];
                bool linksAllEntities = true;
                for (int j = 1; j < entities.Count; j++)
                {
                    // Connectivity is tested from the first entity to each of the others, since
                    // being reachable from one entity links them all together.
                    if (newPathwayCollection.GetShortestJoinPathway(firstEntity.Name, entities[j].Name) == null)
                    {
                        linksAllEntities = false;
                        break;
                    }
                }
                // A removal is kept only when every entity is still reachable; otherwise the
                // previous set stays.
                if (linksAllEntities)
                {
                    //the new colleciton still links all entities, so remove this join from the joins collection
                    combinedPathway = newCombinedPathway;
                }
            }

            //create a new ReportJoinCollection with this collection
            ReportJoinCollection joinPathway = new ReportJoinCollection(pageInfo, combinedPathway.ToArray());
            // Entities that appear in the joins but not yet in the report are added, and the join
            // columns are rebuilt against them.
            AddJoinEntities(joinPathway, pageInfo);

            //return the pathway for linking the entities
            return joinPathway;
        }
        #endregion


        public static Graph<Join> GenerateEntityJoinGraph(PageInfo pageInfo, string categoryName = null, bool? useDirectJoins = null)
        {
            // When the caller does not choose, the setup's direct data fields display setting
            // decides.
            if (!useDirectJoins.HasValue)
                useDirectJoins = pageInfo.SetupData.General.ExpressViewDataFieldsDisplay == DataFieldsDisplay.Direct;

            //get the joins by entity category.  Ignore joins whose Category is blank.
            ReportJoinCollection joins = new ReportJoinCollection(pageInfo);
            foreach (Join join in pageInfo.SetupData.Joins)
            {
                if (categoryName == null || join.Category == "" || join.Category == categoryName)
                {
                    // In direct mode a join is used only when both of its entities are already in
                    // the report.
                    if(!useDirectJoins.Value || (pageInfo.Report.Entities.GetEntity(join.EntityFromName, false, true) != null && pageInfo.Report.Entities.GetEntity(join.EntityToName, false, true) != null))
                        joins.Add(join);
                }
            }

            return CreateEntityJoinGraph(joins);
        }

        public static ReportJoinCollection GetJoinPathway(PageInfo pageInfo, ReportEntityCollection entities, Graph<Join> graph, bool addEntities = true)
        {
            // Fewer than two entities need no path, so an empty collection is returned instead of
            // null.
            if (entities.Count < 2)
                return new ReportJoinCollection(pageInfo);

            ReportJoinCollection joins = new ReportJoinCollection(pageInfo);

            // Two entities need only a shortest path; three or more need a Steiner tree spanning
            // them all.
            if (entities.Count == 2)
                joins.AddRange(Graph<Join>.GetShortestPath(entities[0].Name, entities[1].Name, graph));
            else
            {
                List<string> names = new List<string>();
                foreach (Entity entity in entities)
                    names.Add(entity.Name);

                joins.AddRange(Graph<Join>.GetSteinerTree(names, graph));
            }

            // Entities are added before the empty check, so a null result can still have changed
            // the report's entities.
            if (addEntities) AddJoinEntities(joins, pageInfo);

            // Returns null when no connection was found, which differs from the empty collection
            // returned for fewer than two entities.
            if (joins.Count == 0) return null;
            else return joins;
        }

        /// <summary>
        /// Adds any entity a join refers to that the report lacks, and rebinds each join column to
        /// the report's column objects.
        /// </summary>
        public static void AddJoinEntities(ReportJoinCollection pathway, PageInfo pageInfo)
        {

            foreach (Join join in pathway)
            {
                for (int i = 0; i < join.JoinColumns.Count; i++)
                {
                    JoinColumn joinColumn = join.JoinColumns[i];
                    //add entities if their not available - fixes join path addition for expert view
                    EntityColumn column1 = pageInfo.Report.Entities.EntityColumns.GetColumnByActualName(joinColumn.FromColumn.FullKeyName);
                    // A column missing from the report means its entity has not been added yet; it
                    // is looked up in the setup entities.
                    if (column1 == null)
                    {
                        Entity entity = pageInfo.SetupData.Entities.GetEntity(joinColumn.FromColumn.EntityName, false, true);
                        if (entity != null)
                        {
                            // A clone is added so report-level changes do not alter the shared
                            // setup entity.
                            pageInfo.Report.Entities.Add(entity.Clone());
                            column1 = entity.GetColumnByActualName(joinColumn.FromColumn.KeyName);
                        }
                    }

                    EntityColumn column2 = pageInfo.Report.Entities.EntityColumns.GetColumnByActualName(joinColumn.ToColumn.FullKeyName);
                    if (column2 == null)
                    {
                        Entity entity = pageInfo.SetupData.Entities.GetEntity(joinColumn.ToColumn.EntityName, false, true);
                        if (entity != null)
                        {
                            pageInfo.Report.Entities.Add(entity.Clone());
                            column2 = entity.GetColumnByActualName(joinColumn.ToColumn.KeyName);
                        }
                    }

                    // A join column is replaced only when both ends resolve; otherwise the
                    // original column is kept as is.
                    if (column1 != null && column2 != null)
                    {
                        KeyColumn fromColumn = new KeyColumn(column1.EntityName, column1.Name, joinColumn.FromColumn.ExpressionType);
                        KeyColumn toColumn = new KeyColumn(column2.EntityName, column2.Name, joinColumn.ToColumn.ExpressionType);
                        // Expression types, comparison, conjunction and level are copied from the
                        // old column; only the column references change.
                        join.JoinColumns[i] = new JoinColumn(fromColumn, joinColumn.Comparison, toColumn, joinColumn.Conjunction, joinColumn.Level);
                    }
                }
            }
        }

        public static Graph<Join> CreateEntityJoinGraph(ReportJoinCollection joins)
        {
            Graph<Join> graph = new Graph<Join>();

            // An empty collection returns an empty graph, which also avoids calling First on an
            // empty sequence.
            if (joins.Count > 0)
            {
                //Order by DSC so that weight comparisions use the value of the largest weight.
                var sortedJoins = joins.OrderByDescending(x => x.Weight);

                //Get the maximum weight
                var maxWeight = sortedJoins.First().Weight + 1;

                //Get the lowest weight
                var minWeight = sortedJoins.Last().Weight;

                foreach (var join in joins)
                {
                    //Find the from entity
                    GraphNode<Join> from = graph.FindNode(join.EntityFromName);

                    //Find the to entity
                    GraphNode<Join> to = graph.FindNode(join.EntityToName);

                    //If from or to entity nodes don't exist, create them
                    if (from == null)
                        from = graph.AddNode(join.EntityFromName);

                    if (to == null)
                        to = graph.AddNode(join.EntityToName);

                    // Weights are inverted so heavier joins get cheaper edges, and each cost is at
                    // least 1; e.g. weights 5 and -2 give max 6, min -2, so 5 costs 8-7 = 1 and
                    // -2 costs 8-0 = 8.
                    int weight = minWeight < 0 ? (maxWeight + Math.Abs(minWeight)) - (join.Weight + Math.Abs(minWeight)) : maxWeight - join.Weight;

                    //Add edge
                    graph.AddEdge(from, to, join, weight);
                }
            }

            return graph;
        }
         
        //merged from list class
        /// <summary>
        /// Adds a Join object to the collection.
        /// </summary>
        /// <param name="join"><see cref="Join"/></param>
        public void Add(Join join)
        {
            // Add stores a clone, so later changes to the caller's join do not reach this
            // collection.
            this.joinList.Add(join.Clone());
        }
        /// <summary>
        /// Removes all of the <see cref="List{Join}"/> objects from the collection.
        /// </summary>
        public void Clear()
        {
            this.joinList.Clear();
        }
        /// <summary>
        /// Adds a collection of  of <see cref="List{Join}"/> objects to the collection.
        /// </summary>
        /// <param name="joins"></param>
        public void AddRange(IEnumerable<Join> joins)
        {
            // AddRange does not clone, unlike Add, so the range's Join instances are shared with
            // their source.
            this.joinList.AddRange(joins);
        }
        /// <summary>
        /// Removes a <see cref="List{Join}"/> object from the collection if it is contained.
        /// </summary>
        public void Remove(Join join)
        {
            // Removal uses List.Remove, which removes the first matching item.
            this.joinList.Remove(join);
        }
        ///<summary>
        ///Gets the number of <see cref="List{Join}"/> objects contained within the collection.
        ///</summary>
        public int Count
        {
            get { return this.joinList.Count; }
        }
        ///<summary>
        ///Removes the <see cref="List{Join}"/> at a specific index.
        ///</summary>
        public void RemoveAt(int index)
        {
            this.joinList.RemoveAt(index);
        }
        ///<summary>
        ///Inserts a <see cref="List{Join}"/> object at a specific index.
        ///</summary>
        public void Insert(int index, Join join)
        {
            this.joinList.Insert(index, join);
        }
        #region IEnumerable implementation

        #region internal class
        /// <summary>
        /// Internal class that enables us to sort the joins in the ReportJoinCollection object by the Weight property.  This is used in the
        /// GetJoinPathwayOld method when we're trying to determine the least number of joins we need to link all of the entities together.
        /// </summary>
        internal class JoinWeightComparer : IComparer<Join>
        {
            #region IComparer<Join> Members
            public int Compare(Join join1, Join join2)
            {
                // The order is reversed so sorting puts the heaviest joins first.
                if (join1.Weight < join2.Weight)
                    return 1;
                else if (join1.Weight > join2.Weight)
                    return -1;
                return 0;
            }
            #endregion
        }
        #endregion internal class

        public Join this[int index]
        {
            get { return this.joinList[index]; }
            set { this.joinList[index] = value; }
        }

		/// <summary>
		/// Needed for collection initializers
		/// </summary>
		/// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public IEnumerator<Join> GetEnumerator()
        {
            return this.joinList.GetEnumerator();
        }
#endregion

        /// <summary>
        /// This logger is not used by any code in this class.
        /// </summary>
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
    }
}
