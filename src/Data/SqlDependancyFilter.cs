using System.Collections.Generic;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using System.Linq;
using System;

namespace QuaneVo.Api.Data
{
    public class SqlDependancyFilter
    {
        private PageInfo pageInfo;

        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        #region Public Methods

        public SqlDependancyFilter(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Decides whether the dropdown's values can be narrowed by earlier filters in one joined
        /// query. On success it trims filters to the usable trailing run and replaces joins with
        /// the joins for that query. Both collections are modified even when it returns false.
        /// </summary>
        public bool CreateDependencies(ReportFilterCollection filters, ReportJoinCollection joins, string dropdownFilterColumnName, EntityTenantCollection tenants, bool isParameterDropdown = false)
        {
            if (!pageInfo.SetupData.General.AllowDependantFilters || filters.Count == 0 || filters.HasNonSqlFilters(false))
            {
                // Tenants or a parameter dropdown still need the joined query even when no filter
                // dependency is allowed.
                if (tenants.Count == 0 && !isParameterDropdown)
                {
                    return false;
                }
            }

            if (tenants.Count > 0 && !pageInfo.SetupData.General.AllowDependantFilters)
            {
                // If tenants are present but dependent filters are turned off, the query is built
                // from the tenants alone.
                filters.Clear();
            }

            List<Entity> dropdownEntities = new List<Entity>();
            if (dropdownFilterColumnName.StartsWith("="))
            {
                // formula
                foreach (Match match in EntityColumnsCollection.DataFieldRegex.Matches(dropdownFilterColumnName))
                {
                    // Each data field in a formula must be joinable, or the whole dependency is
                    // abandoned.
                    string colName = match.Value;
                    Entity entity = pageInfo.SetupData.Entities.GetEntity(Utilities.GetEntityName(colName), false, true);
                    if (!entity.IsSqlJoinable(joins))
                        return false;

                    if (!dropdownEntities.Contains(entity))
                        dropdownEntities.Add(entity);
                }
            }
            else
                dropdownEntities.Add(pageInfo.SetupData.Entities.GetEntity(Utilities.GetEntityName(dropdownFilterColumnName), false, true));

            bool isPrevGroup = false;
            bool isPrev = false;
            int prevGroupWithNextOffset = filters.Count - 1;
            int offset = filters.Count - 1;
            // The loop walks backwards from the last filter. offset ends one position before the
            // first usable filter.
            for (; offset >= 0; offset--)
            {
                QuaneVo.Api.Reports.Filter filter = filters[offset];

                // always include the last filter
                if (offset == filters.Count - 1)
                {
                    // dependant SQL filters can only be the first filters
                    if (!filter.AndFlag)
                        break;

                    if (!filter.GroupWithNext)
                        isPrevGroup = true;
                }

                if (filter.GroupWithNext)
                {
                    isPrev = true;
                    isPrevGroup = false;
                }

                // stop if the current filter is not sql-joinable or if the current filter isn't
                // from any of the filter entity datasources. No cross-source stuff.
                if (!filter.IsSqlJoinable(joins) || !dropdownEntities.All(i => filter.GetEntityDataSourceIds().Contains(i.DataSourceId)))
                {
                    if (!isPrevGroup)
                        break;

                    // previous filter was a member of a group - clear the filter group and start over
                    offset = prevGroupWithNextOffset;
                    break;
                }

                // stop if we're outside of a filter group and the current filter is not part of a group and
                // the AND flag is false
                if ((isPrevGroup || (!isPrevGroup & isPrev)) && (!filter.GroupWithNext && !filter.AndFlag))
                    break;

                if (!filter.GroupWithNext)
                    prevGroupWithNextOffset = offset - 1;
            }

            // Filters before offset are removed, leaving only the contiguous run that qualified.
            offset = offset + 1;
            filters.RemoveAllBefore(offset);

            if (filters.Count == 0 && tenants.Count == 0)
                return false;

            ReportEntityCollection entities = filters.GetEntities();

            // if tenants exist, add them to the collection
            foreach (EntityTenant tenant in tenants)
            {
                // Tenants from another data source are skipped only when IgnoreCrossSourceTenants
                // is set. Otherwise they are always joined.
                if (!pageInfo.SetupData.IgnoreCrossSourceTenants || dropdownEntities.Any(i => i.DataSourceId == pageInfo.SetupData.Entities.GetEntity(tenant.EntityName, false, true).DataSourceId))
                {
                    if (entities.GetEntity(tenant.EntityName, false, true) == null)
                        entities.Add(pageInfo.Report.Entities.GetEntity(tenant.EntityName, false, true));
                }
                else
                {
                    logger.Info("Tenant " + tenant.EntityName + " is cross-source and ignored");
                }
            }

            foreach (Entity entity in dropdownEntities)
            {
                if (!entities.Contains(entity))
                    entities.Add(entity);
            }

            ReportJoinCollection sqlJoins = entities.CreateJoins(true);
            // A connected join tree over N entities has exactly N-1 joins. Any other count means
            // some entity could not be reached.
            if (sqlJoins.Count == entities.Count - 1)
            {
                // everything was connected orderly - no order changes were required
                joins.Copy(sqlJoins);
                joins.ValidateJoinOrder(dropdownEntities[0].Name);
                return true;
            }

            // At this point we need to add the dropdown entity first or else the order will change.
            // We'll find non-sqljoinable entities that we can add to the dependency refresh query
            //  (at the end) without messing up the join order.
            ReportEntityCollection optionalEntities = pageInfo.Report.Entities - entities;

            // First remove unrelated entities. Unrelated entities are entities that can *never* be sql joined 
            // against this particular entity.
            for (int optionalOffset = 0; optionalOffset < optionalEntities.Count; optionalOffset++)
            {
                Entity optionalEntity = optionalEntities[optionalOffset];
                if (optionalEntity.IsRemoveable(null))
                {
                    optionalEntities.Remove(optionalEntity);
                    // Setting the index to -1 restarts the scan after a removal, because the loop
                    // increment brings it back to 0.
                    optionalOffset = -1;
                }
            }

            // Iterate over the optional entities and see if they are sql joinable
            foreach (Entity optionalEntity in optionalEntities)
            {
                // If we find an enitity that is not sqljoinable or has a different datasource
                // then quit and do not perform dependency refresh.
                if (!optionalEntity.IsSqlJoinable(joins) || !dropdownEntities.Any(i => i.DataSourceId == optionalEntity.DataSourceId))
                {
                    // Any remaining entity that is not joinable or comes from another source ends
                    // the dependency refresh.
                    return false;
                }
                entities.Add(optionalEntity);
            }

            // The second attempt passes false where the first passed true.
            sqlJoins = entities.CreateJoins(false);
            if (sqlJoins.Count == entities.Count - 1)
            {
                // everything was connected orderly - no order changes were required
                joins.Copy(sqlJoins);
                joins.ValidateJoinOrder(dropdownEntities[0].Name);
                return true;
            }

            // the joins do not connect all entities, which would cause a query error
            logger.Error("Error creating formula filter dependency; revert to non-dependant");
            // The entities still do not form one connected join tree.
            return false;
        }

        #endregion Public Methods
    }
}
