namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// One clause of a join: from side, comparison, to side, the conjunction to the next clause
    /// and the bracket nesting level.
    /// </summary>
    public class JoinColumn
    {
        /// <summary>
        /// Set when the from side names another entity than the join's own from entity, so that
        /// Join.SaveData writes it back.
        /// </summary>
        internal bool hasFromColumnEntityOverride;

        /// <summary>
        /// Set when the to side names another entity than the join's own to entity.
        /// </summary>
        internal bool hasToColumnEntityOverride;

        /// <summary>
        /// Creates an empty clause; used by the JSON reader of JoinColumnCollection.
        /// </summary>
        public JoinColumn()
        {
            FromColumn = new KeyColumn();
            ToColumn = new KeyColumn();
        }

        /// <summary>
        /// Creates an equality clause joined by AND at level 0.
        /// </summary>
        public JoinColumn(KeyColumn fromColumn, KeyColumn toColumn)
            : this(fromColumn, JoinComparison.EQ, toColumn, JoinConjunction.AND, 0)
        {
        }

        /// <summary>
        /// Creates a clause with the given comparison, conjunction and nesting level.
        /// </summary>
        public JoinColumn(KeyColumn fromColumn, JoinComparison comparison, KeyColumn toColumn, JoinConjunction conjunction, int level)
        {
            FromColumn = fromColumn;
            Comparison = comparison;
            ToColumn = toColumn;
            Conjunction = conjunction;
            Level = level;
        }

        /// <summary>The left side of the clause.</summary>
        public KeyColumn FromColumn { get; set; }

        /// <summary>The right side of the clause.</summary>
        public KeyColumn ToColumn { get; set; }

        /// <summary>The comparison between the two sides.</summary>
        public JoinComparison Comparison { get; set; }

        /// <summary>The conjunction written between this clause and the next.</summary>
        public JoinConjunction Conjunction { get; set; }

        /// <summary>The bracket depth of this clause; 0 is unbracketed.</summary>
        public int Level { get; set; }

        /// <summary>
        /// True when both clauses have the same sides, comparison, conjunction and level.
        /// </summary>
        public bool IsEqual(JoinColumn joinColumn)
        {
            return joinColumn != null &&
                FromColumn.FullKeyName == joinColumn.FromColumn.FullKeyName &&
                FromColumn.ExpressionType == joinColumn.FromColumn.ExpressionType &&
                ToColumn.FullKeyName == joinColumn.ToColumn.FullKeyName &&
                ToColumn.ExpressionType == joinColumn.ToColumn.ExpressionType &&
                Comparison == joinColumn.Comparison &&
                Conjunction == joinColumn.Conjunction &&
                Level == joinColumn.Level;
        }

        /// <summary>
        /// A copy with copied sides and the same entity override flags.
        /// </summary>
        public JoinColumn Clone()
        {
            JoinColumn joinColumn = new JoinColumn(FromColumn.Clone(), Comparison, ToColumn.Clone(), Conjunction, Level);
            joinColumn.hasFromColumnEntityOverride = hasFromColumnEntityOverride;
            joinColumn.hasToColumnEntityOverride = hasToColumnEntityOverride;
            return joinColumn;
        }

        /// <summary>
        /// Swaps the two sides (and their override flags); a one-sided comparison is mirrored so
        /// the clause keeps its meaning.
        /// </summary>
        public void ReverseColumns()
        {
            KeyColumn column = FromColumn;
            FromColumn = ToColumn;
            ToColumn = column;

            bool hasOverride = hasFromColumnEntityOverride;
            hasFromColumnEntityOverride = hasToColumnEntityOverride;
            hasToColumnEntityOverride = hasOverride;

            switch (Comparison)
            {
                case JoinComparison.LT:
                    Comparison = JoinComparison.GT;
                    break;
                case JoinComparison.GT:
                    Comparison = JoinComparison.LT;
                    break;
                case JoinComparison.LE:
                    Comparison = JoinComparison.GE;
                    break;
                case JoinComparison.GE:
                    Comparison = JoinComparison.LE;
                    break;
            }
        }

        /// <summary>
        /// The SQL operator of a comparison.
        /// </summary>
        public static string GetJoinComparisonOperator(JoinComparison comparison)
        {
            switch (comparison)
            {
                case JoinComparison.NE:
                    return "<>";
                case JoinComparison.LT:
                    return "<";
                case JoinComparison.GT:
                    return ">";
                case JoinComparison.LE:
                    return "<=";
                case JoinComparison.GE:
                    return ">=";
                case JoinComparison.IN:
                    return "IN";
                default:
                    return "=";
            }
        }
    }
}
