/*
 * Groups the report's entities into data groups by following joins, and returns the collection
 * that query building works from. The constructor can first give entities that cannot be joined in
 * SQL a cloned data source of their own. GenerateReportData repeatedly attaches unplaced entities
 * to groups that join them through AddJoinedEntity, and opens a new group when a pass attaches
 * nothing. When cartesian checking is on, a many-side branch can be split into a duplicate group
 * by SetupCartesianData. Optionally, MultipleDataSourceCheck then splits groups by data source and
 * drops duplicate groups, and each group's entities are sorted by join count.
 */
using System;
using System.Collections.Generic;

/*******************************************************************************
 * Generates an ExecuteData data collection from the base report collections
 *******************************************************************************/

namespace QuaneVo.Api.ExecuteData
{
    public class ExecuteDataGenerate
    {
        private static readonly Common.Logger logger = Common.Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Shared context that supplies the entity list, the join lookup and the page info used for
        /// setup data and report settings.
        /// </summary>
        private ExecuteDataCommon ExecuteDataCommon;
        /// <summary>
        /// The collection being built, replaced on each GenerateReportData call. SetupCartesianData
        /// and MultipleDataSourceCheck append to it directly.
        /// </summary>
        private ExecuteDataBuilderDataCollection ExecuteDataBuilderDataCollection;

        //global variables
        private bool entityAddedFlag = false;            //used in constructing Data objects
        /// <summary>
        /// Cleared before each unplaced entity is tried against the groups, and set by
        /// SetupCartesianData. AddJoinedEntity returns early while it is set, so at most one
        /// cartesian duplicate is made per entity per pass.
        /// </summary>
        private bool cartesianAddedFlag = false;      //use in constructing CartesianData objects

        /// <summary>
        /// Passed to every new ExecuteDataBuilderData. Report, joins and setup data are read
        /// through ExecuteDataCommon.pageInfo instead.
        /// </summary>
        public Common.PageInfo pageInfo;

        #region " Constructor"

        /// <summary>
        /// Constructor
        /// </summary>
        public ExecuteDataGenerate(ExecuteDataCommon ExecuteDataCommon, bool isBreakoutDataSources, Common.PageInfo pageInfo)
        {
            this.ExecuteDataCommon = ExecuteDataCommon;
            this.pageInfo = pageInfo;

            // Breakout runs in the constructor, before any grouping, so entity DataSourceIds
            // already point at their clones when MultipleDataSourceCheck later splits groups by
            // data source.
            if (isBreakoutDataSources)
            {
                BreakoutDataSources();
            }
        }

        #endregion

        #region " Public"

        /// <summary>
        /// BreakoutDataSources
        /// </summary>
        private void BreakoutDataSources()
        {
            foreach (Reports.Entity entity in ExecuteDataCommon.entities)
            {
                // An entity gets its own data source copy when setup forces it, or when it cannot
                // be joined in SQL through the report's joins.
                if (this.ExecuteDataCommon.pageInfo.SetupData.ForceBreakoutDataSources || !entity.IsSqlJoinable(this.ExecuteDataCommon.pageInfo.Report.Joins))
                {
                    CloneDataSource(entity);
                }
            }
        }

        /// <summary>
        /// CloneDataSource
        /// </summary>
        private void CloneDataSource(Reports.Entity entity)
        {
            // The clone is taken from the data source the entity currently uses. The entity is
            // repointed to the clone's id, and the clone is registered in the same setup
            // collection so later lookups by that id find it.
            Data.DataSourceCollection dataSources = ExecuteDataCommon.pageInfo.SetupData.DataSources;
            Data.DataSource ds = dataSources.GetItem(entity.DataSourceId);
            Data.DataSource newDs = dataSources.Clone(ds);
            entity.DataSourceId = newDs.Id;
            dataSources.Add(newDs);
        }

        /// <summary>
        /// Generates a data loop.  If there is no join the loop will generate a mutliple data sources
        /// </summary>
        public ExecuteDataBuilderDataCollection GenerateReportData(bool cartesianProductCheck, bool multiDataSourceCheck)
        {
            logger.Debug("GenerateReportData: Start");

            // A report with cartesian processing disabled overrides the caller's request for the
            // cartesian check.
            if (!ExecuteDataCommon.pageInfo.Report.EffectiveEnableCartesianProcessing)
            {
                cartesianProductCheck = false;
            }

            ExecuteDataBuilderDataCollection = new ExecuteDataBuilderDataCollection();

            // The loop below tells placed from unplaced entities only by IsAccountedFor, so
            // per-run entity state is reset first.
            ExecuteDataCommon.entities.ResetExecuteParams();

            do
            {
                // Each pass tries to attach every unplaced entity to a group it joins;
                // AddEntityToData sets this flag on any successful add. Example with entities A,
                // B, C and only the join A-B: pass 1 has no groups, so A seeds group 0. Pass 2
                // attaches B to group 0. Pass 3 adds nothing, so C seeds group 1. Pass 4 adds
                // nothing and the loop ends.
                entityAddedFlag = false;
                for (int i = 0; i < ExecuteDataCommon.entities.Count; i++)
                {
                    Reports.Entity entity = ExecuteDataCommon.entities[i];

                    if (!entity.IsAccountedFor)
                    {
                        // Every group is made eligible again for this entity. AddJoinedEntity
                        // marks a group once it has been tried.
                        foreach (ExecuteDataBuilderData data in ExecuteDataBuilderDataCollection)
                        {
                            data.isAccountedFor = false;
                        }

                        cartesianAddedFlag = false;
                        for (int j = 0; j < ExecuteDataBuilderDataCollection.Count; j++)
                        {
                            ExecuteDataBuilderData data = ExecuteDataBuilderDataCollection[j];

                            if (!data.isAccountedFor)
                            {
                                // A non-null join means some entity of this group is linked to the
                                // current entity.
                                Reports.Join join = ExecuteDataCommon.GetJoin(data, entity.Name);

                                if (join != null)
                                {
                                    // Whichever end of the join is not the current entity is the
                                    // group-side entity the join goes through.
                                    string entityFromName = entity.Name == join.EntityFromName ? join.EntityToName : join.EntityFromName;
                                    Reports.Entity dataEntity = ExecuteDataCommon.entities.GetEntity(entityFromName, false, true);

                                    AddJoinedEntity(data, dataEntity, entity, cartesianProductCheck);
                                    //make sure all columns have default attributes set
                                    entity.KeyColumns.SetColumnMnemonics();
                                    // The scan restarts from the first group. Groups already tried
                                    // are marked, so the same entity can still be attached to
                                    // every other group that joins it, including cartesian
                                    // duplicates appended meanwhile.
                                    j = -1;	//reset
                                }
                            }
                        }
                    }
                }

                // A new group is opened only when the whole pass attached nothing, so joined
                // entities are gathered into existing groups first. The break seeds just one
                // entity per pass.
                if(!entityAddedFlag)
                {
                    foreach(Reports.Entity entity in ExecuteDataCommon.entities)
                    {
                        if (!entity.IsAccountedFor)
                        {

                            ExecuteDataBuilderData data = new ExecuteDataBuilderData(ExecuteDataCommon, pageInfo);
                            AddEntityToData(data, entity);
                            //make sure all columns have default attributes set
                            entity.KeyColumns.SetColumnMnemonics();
                            ExecuteDataBuilderDataCollection.Add(data);
                            break;
                        }
                    }
                }

            } while (entityAddedFlag);

            // Splitting by data source and removing duplicate groups happen only when the caller
            // asks.
            if (multiDataSourceCheck)
            {
                MultipleDataSourceCheck();
            }


            //sorting
            DataEntityComparer sorter = new DataEntityComparer();
            // Each group's entity list is ordered by DataEntityComparer, with the highest total
            // join count first.
            foreach (ExecuteDataBuilderData data in ExecuteDataBuilderDataCollection)
            {
                data.entities.Sort(sorter);
            }

            //debug
            if (logger.IsDebugEnabled)
            {
                foreach (ExecuteDataBuilderData data in ExecuteDataBuilderDataCollection)
                {
                    // Debug output reports each group by its index, together with the index of the
                    // group it is joined to.
                    logger.DebugFormat("Data #{0}", ExecuteDataBuilderDataCollection.IndexOf(data));
                    string entityNames = "";
                    foreach(Reports.Entity entity in data.entities)
                    {
                        entityNames += (entityNames == "" ? "" : ", ") + entity.Name;
                    }

                    logger.DebugFormat("entities: {0}", entityNames );

                    logger.DebugFormat("joined to: {0}", (data.joinData == null ? "n/a" : "Data: " + ExecuteDataBuilderDataCollection.IndexOf(data.joinData).ToString()));

                    logger.DebugFormat("joined entity: {0}", (data.dataJoinEntityName == null ? "n/a" : data.dataJoinEntityName ));
                }

                logger.Debug("GenerateReportData: End");
            }

            return ExecuteDataBuilderDataCollection;
        }

        /// <summary>
        /// Adds a joined entity to the data collection
        /// </summary>
        private void AddJoinedEntity(ExecuteDataBuilderData data, Reports.Entity dataEntity, Reports.Entity newEntity, bool cartesianProductCheck)
        {
            string entityname1 = dataEntity.Name;
            string entityname2 = newEntity.Name;
            // The pair is looked up again among the setup joins. When none is found there, both
            // entities are counted as having a one-side join.
            Reports.Join join = ExecuteDataCommon.pageInfo.SetupData.Joins.GetItem(entityname1, entityname2, true);
            // The group is marked as tried before any early return. This keeps the restart scan in
            // GenerateReportData from looping on it.
            data.isAccountedFor = true;

            if (join == null)
            {
                dataEntity.OneJoinCount += 1;
                newEntity.OneJoinCount += 1;
            }
            else
            {
                //create cartesian data if entity on many side of the join is going to be added to a data that
                //already has an entity on the many side of a join
                if (cartesianProductCheck && dataEntity.IsManyJoin)
                {
                    // A cartesian duplicate is made only when the group-side entity already sits
                    // on a many side, is the From end of this join, and the relation is
                    // ManyToOneFrom or ManyToManyFrom. In that case newEntity goes into the
                    // duplicate instead of this group. If a duplicate was already made for this
                    // entity, nothing is added.
                    if (join.EntityFromName == dataEntity.Name)
                    {
                        if ((Reports.ereportRelationType)join.RelationType == Reports.ereportRelationType.ManyToOneFrom || (Reports.ereportRelationType)join.RelationType == Reports.ereportRelationType.ManyToManyFrom)
                        {
                            if(cartesianAddedFlag)
                            {
                                return;
                            }

                            data = SetupCartesianData(data, dataEntity, newEntity);
                        }
                    }
                }

                // Join counts are kept per side. OneToOne adds a one-join to both entities.
                // ManyToOneFrom with the group entity as From gives it a many-join and records it
                // as newEntity's parent. Every other ManyToOneFrom or ManyToManyFrom case does the
                // reverse. Any other relation type changes no counts, but the entity is still
                // added.
                switch ((Reports.ereportRelationType)join.RelationType)
                {
                    case (Reports.ereportRelationType.OneToOne):
                        dataEntity.OneJoinCount += 1;
                        newEntity.OneJoinCount += 1;
                        break;

                    case (Reports.ereportRelationType.ManyToOneFrom):
                    case (Reports.ereportRelationType.ManyToManyFrom):

                        if (dataEntity.Name == join.EntityFromName && (Reports.ereportRelationType)join.RelationType == Reports.ereportRelationType.ManyToOneFrom)
                        {
                            dataEntity.ManyJoinCount += 1;
                            newEntity.OneJoinCount += 1;
                            newEntity.AnalysisData.AddParent(dataEntity);

                        }
                        //dataEntity.EntityFromName is the Many side of the join 
                        //entity.EntityToName is the One side of the join 
                        else
                        {
                            newEntity.ManyJoinCount++;
                            dataEntity.OneJoinCount++;
                            dataEntity.AnalysisData.AddParent(newEntity);
                        }
                        break;

                }
            }

            // The entity goes into the original group, or into the cartesian duplicate when the
            // branch above replaced data.
            AddEntityToData(data, newEntity);
        }

        /// <summary>
        /// Creates a cartesian data entity
        /// </summary>
        private ExecuteDataBuilderData SetupCartesianData(ExecuteDataBuilderData cartesianData, Reports.Entity dataEntity, Reports.Entity newEntity)
        {
            // Set first, so that later attempts for the same unplaced entity in this pass return
            // early in AddJoinedEntity.
            cartesianAddedFlag = true;
            ExecuteDataBuilderData duplicatedData = new ExecuteDataBuilderData(ExecuteDataCommon, cartesianData, dataEntity.Name, pageInfo);
            // The duplicate is appended and marked as tried, so the restart scan for the current
            // entity skips it.
            ExecuteDataBuilderDataCollection.Add(duplicatedData);

            duplicatedData.isAccountedFor = true;

            //entity is added first
            AddEntityToData(duplicatedData, dataEntity);
            AddEntityToData(duplicatedData, newEntity);

            Common.JoinCollection joins = ExecuteDataCommon.pageInfo.SetupData.Joins;

            bool entityAdded;
            // Entities of the original group are copied into the duplicate when they are not
            // dataEntity, not one-to-many from it, and joined to something already copied. The
            // passes repeat because an entity may become joinable only after another is copied.
            // AddEntityToData refuses entities already present, so a pass eventually adds nothing
            // and the loop ends.
            do
            {
                entityAdded = false;

                //this wihl not process entity on the many side of a join.
                foreach (Reports.Entity cartesianEntity in cartesianData.entities)
                {
                    if (dataEntity.Name != cartesianEntity.Name && !joins.IsOneToMany(dataEntity.Name, cartesianEntity.Name))
                    {
                        if (dataEntity.Name != cartesianEntity.Name && ExecuteDataCommon.GetJoin(duplicatedData, cartesianEntity.Name) != null)
                        {
                            if (AddEntityToData(duplicatedData, cartesianEntity))
                            {
                                entityAdded = true;
                            }
                        }
                    }
                }
            } while (entityAdded == true);

            // The original group and the duplicate are both flagged as cartesian.
            cartesianData.isCartesianData = true;

            duplicatedData.isCartesianData = true;


            return duplicatedData;
        }

        /// <summary>
        /// Adds Cartesian entity to data collection
        /// </summary>
        private bool AddCartesianEntityToData(ExecuteDataBuilderData data, Reports.Entity cartesianEntity, Reports.Entity duplicateEntity)
        {
            bool retVal;
            retVal = AddEntityToData(data, duplicateEntity);

            return retVal;

        }

        /// <summary>
        /// Adds entity to data collection
        /// </summary>
        private bool AddEntityToData(ExecuteDataBuilderData data, Reports.Entity entity)
        {
            // An entity already in this group is refused and does not count as progress. This is
            // what lets the do-loops here and in SetupCartesianData terminate.
            if(data.entities.Contains(entity))
            {
                return false;
            }

            entity.IsAccountedFor = true;
            data.entities.Add(entity);
            // Every successful add, including adds into cartesian duplicates, keeps the
            // GenerateReportData loop running for another pass.
            entityAddedFlag = true;
            return true;
        }

        /// <summary>
        /// Checks multiple data sources and adds them to the data collection
        /// </summary>
        private void MultipleDataSourceCheck()
        {
            // Phase one moves entities into breakoff groups, one group per extra data source, each
            // linked back through joinData. Example: A on source 1, B and C on source 2, D on
            // source 3. The original group keeps A, and new groups {B, C} and {D} are appended.
            for (int i = 0; i < ExecuteDataBuilderDataCollection.Count; i++)
            {
                ExecuteDataBuilderData data = ExecuteDataBuilderDataCollection[i];
                List<int> dataSources = data.DataSourceIdList;
                if (dataSources.Count >= 2)
                {
                    int dsid = data.entities[0].DataSourceId;
                    // The first entity's data source stays in the original group. Removing it
                    // leaves only the sources whose entities must move out.
                    dataSources.Remove(dsid);

                    data.isCartesianData = false;

                    foreach(int id in dataSources)
                    {
                        ExecuteDataBuilderData newDataForDataSource =
                            new ExecuteDataBuilderData(ExecuteDataCommon, pageInfo);

                        
                        newDataForDataSource.isMultiDataSourceBreakoff = true;
                        newDataForDataSource.joinData = data;

                        for(int j = 0; j < data.entities.Count; j++)
                        {
                            Reports.Entity entity = data.entities[j];
                            if (entity.DataSourceId == id)
                            {
                                newDataForDataSource.entities.Add(entity);
                                data.entities.Remove(entity);
                                // Stepping back after a removal keeps the next entity, which
                                // shifted into index j, from being skipped.
                                j--;
                            }
                        }
                        ExecuteDataBuilderDataCollection.Add(newDataForDataSource);
                    }
                }
            }

            // Phase two gives each entity that has no join to the rest of its multi-entity group a
            // separate group with a freshly cloned data source. The loop condition stops once a
            // single entity remains in the group.
            for (int i = 0; i < ExecuteDataBuilderDataCollection.Count; i++)
            {
                ExecuteDataBuilderData breakedoffData = ExecuteDataBuilderDataCollection[i];
                for(int j = 0; j <  breakedoffData.entities.Count && breakedoffData.entities.Count > 1; j++)
                {
                    Reports.Entity entity = breakedoffData.entities[j];
                    if (ExecuteDataCommon.GetJoin(breakedoffData, entity.Name) == null)
                    {
                        ExecuteDataBuilderData newDataForDataSource =
                            new ExecuteDataBuilderData(ExecuteDataCommon, pageInfo);

                        newDataForDataSource.isMultiDataSourceBreakoff = true;
                        newDataForDataSource.joinData = breakedoffData.joinData != null ? breakedoffData.joinData : breakedoffData;
                        // A breakoff made from a breakoff group is linked to that group's own
                        // parent, so every breakoff points at a non-breakoff group.
                        newDataForDataSource.joinData = breakedoffData.isMultiDataSourceBreakoff ? breakedoffData.joinData : breakedoffData;

                        //make sure that each one has its own data source if there are 3 or more
                        CloneDataSource(entity);

                        newDataForDataSource.entities.Add(entity);
                        breakedoffData.entities.Remove(entity);
                        j--;
                        ExecuteDataBuilderDataCollection.Add(newDataForDataSource);
                    }
                }
            }

            //Now remove data if contained within another data
            for (int i = 0; i < ExecuteDataBuilderDataCollection.Count-1; i++)
            {
                ExecuteDataBuilderData data = ExecuteDataBuilderDataCollection[i];

                for (int j = i + 1; j < ExecuteDataBuilderDataCollection.Count; j++)
                {
                    ExecuteDataBuilderData data2 = ExecuteDataBuilderDataCollection[j];

                    if(data.ContainsEntityList(data2.entities) && data2.ContainsEntityList(data.entities))
                    {
                        ExecuteDataBuilderDataCollection.RemoveAt(j--);
                    }
                }
            }
        }

        #endregion

        #region " Helper Classes"

        /// <summary>
        /// DataEntityComparer
        /// </summary>
        //sort the entities so the ones with the most joins come first
        //Adding the entities with the most joins in the beginning
        //results in simpliflying the SQL that is generated
        class DataEntityComparer : IComparer<Reports.Entity>
        {
            /// <summary>
            /// The order is descending by TotalJoinCount. For counts 3 and 1 it returns -1, so the
            /// entity with 3 joins comes first. Equal counts return 0.
            /// </summary>
            public int Compare(Reports.Entity entityX, Reports.Entity entityY)
            {
                if (entityX.TotalJoinCount > entityY.TotalJoinCount)
                {
                    return -1;
                }
                else if (entityX.TotalJoinCount < entityY.TotalJoinCount)
                {
                    return 1;
                }
                return 0;
            }
        }

        #endregion

    }
}
