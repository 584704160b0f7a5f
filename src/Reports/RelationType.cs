namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// The cardinality of a join from its from entity to its to entity, as stored in the int
    /// Join.RelationType ("11", "1M", "M1", "MM").
    /// </summary>
    public enum RelationType
    {
        /// <summary>One row on each side.</summary>
        OneToOne = 0,
        /// <summary>One from row to many to rows.</summary>
        OneToMany = 1,
        /// <summary>Many from rows to one to row.</summary>
        ManyToOne = 2,
        /// <summary>Many rows on each side.</summary>
        ManyToMany = 3
    }

    /// <summary>
    /// The same values as RelationType, named from the from entity's side of the join.
    /// </summary>
    public enum ereportRelationType
    {
        /// <summary>One row on each side.</summary>
        OneToOne = 0,
        /// <summary>The from entity is the one side.</summary>
        OneToManyFrom = 1,
        /// <summary>The from entity is the many side.</summary>
        ManyToOneFrom = 2,
        /// <summary>Many rows on each side.</summary>
        ManyToManyFrom = 3
    }
}
