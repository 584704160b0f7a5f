namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// A pair of entities where one entity joins to several many-side entities, which would give
    /// a cartesian product; MustHaveRow tells whether the many side must have a row.
    /// </summary>
    public class CartesianJoin
    {
        /// <summary>
        /// Creates an empty pair, to be filled from saved data.
        /// </summary>
        public CartesianJoin()
        {
        }

        /// <summary>
        /// Creates the pair of the one-side entity and a many-side entity.
        /// </summary>
        public CartesianJoin(string oneEntityName, string manyEntityName)
        {
            OneEntityName = oneEntityName;
            ManyEntityName = manyEntityName;
        }

        /// <summary>The entity on the one side.</summary>
        public string OneEntityName { get; set; }

        /// <summary>The entity on the many side.</summary>
        public string ManyEntityName { get; set; }

        /// <summary>True when rows without a many-side row are dropped.</summary>
        public bool MustHaveRow { get; set; }
    }
}
