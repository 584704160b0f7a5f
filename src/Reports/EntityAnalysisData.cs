using System.Collections.Generic;

namespace QuaneVo.Api.Reports
{
    #region EntityAnalysisData
    /// These values are used for join processing
    /// For further info see http://en.wikipedia.org/wiki/Entity%E2%80%93relationship_model
    internal class EntityAnalysisData
    {
        /// <summary>
        /// Per-entity state for join analysis; Clear resets it between passes.
        /// </summary>
        private bool hasChild;
        private int groupRowNum;
        private bool usedInRow;

        public void Clear()
        {
            parents.Clear();
            hasChild = false;
            // -1 marks "not used in any grouped row yet".
            groupRowNum = -1;
            usedInRow = false;
        }

        /// List of parents for entity
        public List<Entity> Parents
        {
            get { return parents; }
        }

        /// Add a parent entity to the list
        public void AddParent(Entity entity)
        {
            // Keeps the parent list free of duplicates, so adding the same parent twice does
            // nothing.
            if (!parents.Contains(entity))
            {
                parents.Add(entity);
            }
        }

        /// Flag to know an entity has at least one child or not
        public bool HasChild
        {
            get { return hasChild; }
            set { hasChild = value; }
        }

        /// Counter for the number of times an entity is used in a row when entities are grouped
        public int GroupRowNum
        {
            get { return groupRowNum; }
            set { groupRowNum = value; }
        }

        /// Know if an entity has already been used in a row
        public bool UsedInRow
        {
            get { return usedInRow; }
            set { usedInRow = value; }
        }

        private List<Entity> parents = new List<Entity>();
    }
    #endregion
}
