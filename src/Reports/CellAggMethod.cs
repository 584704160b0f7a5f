/*
 * Accumulates one summary value for a group of report rows from formulas evaluated on each row. A
 * concrete aggregator compiles its formula texts once in the base constructor, against one shared
 * variable collection. The caller then calls Aggregate once per row, which evaluates the formulas
 * through that row's value provider and folds the result into the subclass state, and reads Value
 * for the text. Clear resets that state between groups. A stored formula exception makes Value
 * return an error text in place of the aggregate, and the user-defined variant passes parsed row
 * values to a compiled custom aggregate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using QuaneVo.Api.Common;
using System.Collections;
using QuaneVo.Api.Data;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Reports
{
	#region CellAggMethod
	/// <summary>
	/// Base for every aggregation: subclasses keep the running state, while the base owns formula
	/// compilation, per-row evaluation, text-to-value parsing and the error text returned by Value.
	/// </summary>
	public abstract class CellAggMethod
	{
		#region Private Variables...
		/// <summary>
		/// Variables needed by all formulas together, shared so each formula resolves against the
		/// same set.
		/// </summary>
		private CellVariableCollection formulaVariableCollection;
        private List<CellFormula> formulas = new List<CellFormula>();
		/// <summary>
		/// Exception caught during formula evaluation; once set, Value returns it as error text and
		/// EvaluateAsDecimal reports failure.
		/// </summary>
		private Exception exception;
        private bool keyFreeAggregate;
		#endregion

        #region Abstract Methods...
        public abstract void Clear();
        public abstract void Aggregate(ICellVariableValueProvider cellVariableDataProvider);
        protected abstract string AggValue { get; }
        public abstract CellAggFunction.AggMethod AggMethodType { get; }
        #endregion

		#region Constructor...
		/// <summary>
		/// The formulas are joined with spaces so BuildCollection scans them in one pass for data
		/// fields, cell references and parameters.
		/// </summary>
		protected CellAggMethod(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection)
		{
			//find out all the datacolumns and cell references we are going to need
			formulaVariableCollection = variableCollection.BuildCollection(string.Join(" ", dataToAgg),
                CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.CellReference | CellVariableCollectionFilter.Parameter);

            foreach( string formula in dataToAgg)
            {
                formulas.Add(new CellFormula(pageInfo, formula, formulaVariableCollection, false));
            }
			
			// Clear is virtual and runs before the subclass constructor body. Subclass field
			// initializers have already run, but fields set in a subclass constructor, such as the
			// UDF function, are still unset, which is why CellAggMethod_UDF.Clear returns early
			// when function is null.
			this.Clear();
		}
		#endregion

		#region Public Methods...
		public CellVariableCollection VariableCollection { get { return formulaVariableCollection; } }
		/// <summary>
		/// Evaluates every formula for the current row, in order, and returns their texts with null
		/// results kept as null; convertNullToBlank is passed on to each CellFormula. An exception
		/// from any formula is stored in exception and null is returned, so callers must handle a
		/// null array.
		/// </summary>
		protected string[] Evaluate(ICellVariableValueProvider cellVariableValueProvider, bool convertNullToBlank = true)
		{
			try
			{
                List<string> evalResults = new List<string>();

                foreach (CellFormula formula in formulas)
                {
                    object evalResult = formula.Evaluate(cellVariableValueProvider, convertNullToBlank, false);
                    evalResults.Add(evalResult != null ? evalResult.ToString() : null); 
                }
				
				return evalResults.ToArray();
			}
			catch(Exception ex)
			{
				exception = ex;
			}
			return null;
		}
        /// <summary>
        /// True only when no formula has a syntax error.
        /// </summary>
        public bool CanAggregateData { get { return !formulas.Exists( f => f.HasSyntaxError); } }
		/// <summary>
		/// Uses only the first formula's result. It returns false with result 0 when evaluation
		/// failed, the first result is null or an exception is stored; otherwise it parses with
		/// NumberStyles.Any, which allows signs, group separators, currency symbols and exponents
		/// as the internal culture defines them. Text such as "abc" fails, so Sum and Avg skip that
		/// row.
		/// </summary>
		protected bool EvaluateAsDecimal(ICellVariableValueProvider cellVariableDataProvider, out decimal result)
		{
			string[] strResult = this.Evaluate(cellVariableDataProvider);
			if (strResult == null || strResult[0] == null || exception != null)
			{
				result = 0.0m;
				return false;
			}
			return decimal.TryParse(strResult[0], System.Globalization.NumberStyles.Any,
				PageInfo.InternalCulture /* formatting will be taken care of in the formula */, out result);
		}
        /// <summary>
        /// Turns the first result into the most specific comparable: a decimal if it parses in the
        /// internal culture, else a DateTime parsed with the current culture, else the string
        /// itself. For example "12.5" becomes a decimal; this matters because Min and Max compare
        /// only values of the same type.
        /// </summary>
        protected IComparable EvaluateAsComparable(ICellVariableValueProvider cellVariableDataProvider)
        {
            // A failed evaluation returns null, which is treated as no value here.
            string[] results = this.Evaluate(cellVariableDataProvider);
            string strResult = results == null ? null : results[0];
            if (strResult == null)
                return null;

            decimal dResult;
            if (decimal.TryParse(strResult, System.Globalization.NumberStyles.Any, PageInfo.InternalCulture /* formatting will be taken care of in the formula */, out dResult))
                return dResult;
            DateTime dtResult;
            if (DateTime.TryParse(strResult, out dtResult))
                return dtResult;
            return strResult;
        }
        /// <summary>
        /// Parses every formula result, not just the first, in the same decimal, then DateTime,
        /// then string order as EvaluateAsComparable, keeping nulls and formula order.
        /// </summary>
        protected object[] EvaluateAndTryParse(ICellVariableValueProvider cellVariableDataProvider)
        {
            string[] results = this.Evaluate(cellVariableDataProvider);

            object[] parsedResults = new object[results.Length];

            for (int i = 0; i < results.Length; i++)
            {
                if (results[i] == null)
                    parsedResults[i] = null;
                else
                {
                    decimal dResult;
                    if (decimal.TryParse(results[i], NumberStyles.Any, PageInfo.InternalCulture /* formatting will be taken care of in the formula */, out dResult))
                        parsedResults[i] = dResult;
                    else
                    {
                        DateTime dtResult;
                        if (DateTime.TryParse(results[i], out dtResult))
                            parsedResults[i] = dtResult;
                        else
                            parsedResults[i] = results[i];
                    }
                }
            }
            return parsedResults;
        }

		#region Properties...
		/// <summary>
		/// Public result text; a stored exception takes precedence, giving "ERROR: " and its
		/// message instead of AggValue.
		/// </summary>
		public string Value
		{
			get 
			{ 
				if(exception != null)
					return string.Format("ERROR: {0}", exception.Message);
				else 
					return AggValue;
			}
		}

        public bool HasKeyFreeAggregate
        {
            get { return keyFreeAggregate; }
            set { keyFreeAggregate = value; }
        }
		#endregion
		#endregion
	}
	#endregion

	#region CellAggMethod_Sum
	/// <summary>
	/// Adds up first-formula values that parse as decimal; rows that fail to evaluate or parse add
	/// nothing, so an empty group sums to 0.
	/// </summary>
	public class CellAggMethod_Sum : CellAggMethod
	{
		#region Private Variables...
		private decimal sum;
		#endregion

		#region Constructor...
		public CellAggMethod_Sum(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection)
			: base(pageInfo, dataToAgg, variableCollection)
		{}
		#endregion

		#region Public Methods...
		public override void Clear()
		{
			this.sum = 0;
		}
		public override void Aggregate(ICellVariableValueProvider cellVariableDataProvider)
		{
			decimal val;
			if (this.EvaluateAsDecimal(cellVariableDataProvider, out val))
				this.sum += val;
		}
		#endregion

		#region Properties...
        /// <summary>
        /// Formatted with the current culture, while parsing used the internal culture.
        /// </summary>
        protected override string AggValue { get { return this.sum.ToString(); } }
        public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.Sum; } }
		#endregion
	}
	#endregion

	#region CellAggMethod_Count
	/// <summary>
	/// Counts every Aggregate call without evaluating the formulas, so rows with null or unparsable
	/// values are still counted.
	/// </summary>
	public class CellAggMethod_Count : CellAggMethod
	{
		#region Private Variables...
		private int count;
		#endregion

		#region Constructor...
		public CellAggMethod_Count(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection)
			: base(pageInfo, dataToAgg, variableCollection)
		{}
		#endregion

		#region Public Methods...
		public override void Clear()
		{
			this.count = 0;
		}
		public override void Aggregate(ICellVariableValueProvider cellVariableDataProvider)
		{
			this.count++;
		}
		#endregion

		#region Properties...
        protected override string AggValue { get { return this.count.ToString(); } }
        public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.Count; } }
		#endregion
	}
	#endregion

	#region CellAggMethod_Distinct
	/// <summary>
	/// Counts distinct first-formula texts compared as exact, case-sensitive strings; nothing is
	/// parsed, so "1" and "1.0" are two values.
	/// </summary>
	public class CellAggMethod_DistinctCount : CellAggMethod
	{
		#region Private Variables...
        /// <summary>
        /// When true, a null result is counted as one extra distinct value, since HashSet allows a
        /// single null entry.
        /// </summary>
        public bool IncludeNulls = false; // include or ignore nulls/blanks in agg calculation
		HashSet<string> set = new HashSet<string>();
		#endregion

		#region Constructor
		public CellAggMethod_DistinctCount(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection)
			: base(pageInfo, dataToAgg, variableCollection)
		{}
		#endregion

		#region Public Methods...
		public override void Clear()
		{
			set.Clear();
		}
		public override void Aggregate(ICellVariableValueProvider cellVariableDataProvider)
		{
            // convertNullToBlank is false so missing values stay null and IncludeNulls can decide
            // about them; the whole row is skipped if evaluation threw.
            string[] evalResults = this.Evaluate(cellVariableDataProvider, false);
            if (evalResults == null)
                return;
            string evalStr = evalResults[0];
            if (!set.Contains(evalStr))
			{
                // Only reached for values not yet in the set; nulls are skipped here unless
                // IncludeNulls is set.
                if(!IncludeNulls && evalStr == null)
                    return;
                set.Add(evalStr);
			}
		}
		#endregion

		#region Properties...
        protected override string AggValue { get { return set.Count.ToString(); } }
        public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.DistinctCount; } }
		#endregion
	}
	#endregion

	#region CellAggMethod_Average
	/// <summary>
	/// Averages only rows whose value parses as decimal: count grows together with sum, so skipped
	/// rows affect neither. Example: values 2, blank, 7 give 9 / 2 = 4.5.
	/// </summary>
	public class CellAggMethod_Avg : CellAggMethod
	{
		#region Private Variables...
		private decimal sum;
		private int count;
		#endregion

		#region Constructor...
		public CellAggMethod_Avg(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection)
			: base(pageInfo, dataToAgg, variableCollection)
		{}
		#endregion

		#region Public Methods...
		public override void Clear()
		{
			this.sum = 0;
			this.count = 0;
		}
		public override void Aggregate(ICellVariableValueProvider cellVariableDataProvider)
		{
			decimal val;
			if (this.EvaluateAsDecimal(cellVariableDataProvider, out val))
			{
				this.sum += val;
				this.count += 1;
			}
		}
		#endregion

		#region Properties...
        /// <summary>
        /// An empty group gives 0 instead of dividing by zero.
        /// </summary>
        protected override string AggValue { get { return (this.count == 0 ? 0 : this.sum / this.count).ToString(); } }
        public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.Average; } }
		#endregion
	}
	#endregion

	#region CellAggMethod_Min
	/// <summary>
	/// Tracks the smallest value among rows whose first result is not null, comparing only values
	/// of the same runtime type as the current minimum.
	/// </summary>
	public class CellAggMethod_Min : CellAggMethod
	{
		#region Private Variables...
		private object min;
		/// <summary>
		/// True until the first non-null value is stored; Clear sets it back.
		/// </summary>
		private bool isFirst = true;
		#endregion

		#region Constructor...
		public CellAggMethod_Min(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection)
			: base(pageInfo, dataToAgg, variableCollection)
		{}
		#endregion

		#region Public Methods...
		public override void Clear()
		{
			this.min = null;
			this.isFirst = true;
		}
		public override void Aggregate(ICellVariableValueProvider cellVariableDataProvider)
		{
            IComparable val = this.EvaluateAsComparable(cellVariableDataProvider);
            if (val == null)
                return;
			// The first value seeds the minimum whatever its type. Later values of another type
			// are ignored, except that they replace an empty-string minimum. With rows "", 5, 3
			// the minimum goes "", then 5, then 3, while a decimal minimum of 3 ignores a later
			// "abc".
			if (this.isFirst == true)
			{
				this.min = val;
				this.isFirst = false;
			}
            else if (val.GetType() == this.min.GetType())
            {
                // Decimals compare numerically, DateTimes chronologically and strings through
                // String.CompareTo, which is culture-sensitive.
                if (val.CompareTo(this.min) < 0)
                    this.min = val;
            }
			else if (this.min.GetType() == typeof(string) && (string)this.min == string.Empty)
				this.min = val;
		}
		#endregion

		#region Properties...
        /// <summary>
        /// A group with no non-null values shows an empty string.
        /// </summary>
        protected override string AggValue { get { return (this.min == null ? string.Empty : this.min.ToString()); } }
        public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.Min; } }
		#endregion
	}
	#endregion

	#region CellAggMethod_Max
	/// <summary>
	/// Mirror of CellAggMethod_Min that keeps the largest value, with the same same-type rule and
	/// empty-string replacement.
	/// </summary>
	public class CellAggMethod_Max : CellAggMethod
	{
		#region Private Variables...
		private object max;
		private bool isFirst = true;
		#endregion

		#region Constructor
		public CellAggMethod_Max(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection)
			: base(pageInfo, dataToAgg, variableCollection)
		{}
		#endregion

		#region Public Methods...
		public override void Clear()
		{
			this.max = null;
			this.isFirst = true;
		}
		public override void Aggregate(ICellVariableValueProvider cellVariableDataProvider)
		{
            IComparable val = this.EvaluateAsComparable(cellVariableDataProvider);
            if (val == null)
                return;
			if (this.isFirst == true)
			{
				this.max = val;
				this.isFirst = false;
			}
            else if (val.GetType() == this.max.GetType())
            {
                if (val.CompareTo(this.max) > 0)
                    this.max = val;
            }
			else if (this.max.GetType() == typeof(string) && (string)this.max == string.Empty)
				this.max = val;
		}
		#endregion

		#region Properties...
        protected override string AggValue { get { return (this.max == null ? string.Empty : this.max.ToString()); } }
        public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.Max; } }
		#endregion
	}
	#endregion

	#region CellAggMethod_Variance
	/// <summary>
	/// Computes the variance of values that parse as decimal. Each distinct value is kept with its
	/// count so the squared deviations can be summed once the mean is known.
	/// </summary>
	public class CellAggMethod_Variance : CellAggMethod
	{
		#region Private Variables...
		private decimal sum;
		private int count;
		/// <summary>
		/// True divides by n (population), false by n - 1 (sample).
		/// </summary>
		private bool isPopulation;
		/// <summary>
		/// Maps each distinct value to its number of occurrences, so memory grows with distinct
		/// values, not with rows.
		/// </summary>
		private Dictionary<decimal, int> values = new Dictionary<decimal, int>();
		#endregion

		#region Constructor...
		public CellAggMethod_Variance(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection, bool isPopulation)
			: base(pageInfo, dataToAgg, variableCollection)
		{
			this.isPopulation = isPopulation;
		}
		#endregion

		#region Public Methods...
		public override void Clear()
		{
			this.values.Clear();
			this.sum = 0;
			this.count = 0;
		}
		public override void Aggregate(ICellVariableValueProvider cellVariableDataProvider)
		{
			decimal value;
			if (this.EvaluateAsDecimal(cellVariableDataProvider, out value) == true)
			{
				int occurrences;
				if (this.values.TryGetValue(value, out occurrences) == true)
					this.values[value] = occurrences + 1;
				else
					this.values.Add(value, 1);
				this.sum += value;
				this.count += 1;
			}
		}
		#endregion

		#region Properties...
		protected override string AggValue
		{
			get 
			{
				// An empty group returns "0" before any mean is taken.
				if (this.count == 0)
					return "0";

				decimal avg = this.sum / this.count;

				// Deviations are squared in double, so the result is a double. Example: 2, 4, 6
				// give mean 4 and squarediff 4 + 0 + 4 = 8, hence 8 / 3 for population and 8 / 2 =
				// 4 for sample.
				double squarediff = 0.0;
				foreach(KeyValuePair<decimal, int> kvp in this.values)
				{
					int d = kvp.Value;
					squarediff += d * Math.Pow((double)(kvp.Key - avg), 2.0);
				}
				// Holds the divisor: n for population, n - 1 for sample. With a single value in
				// sample mode it is 0, and the double division 0.0 / 0 yields NaN instead of
				// throwing.
				int variance;
				if (this.isPopulation == true)
					variance = this.count;
				else
					variance = this.count - 1;
				// Formatted with the current culture; CellAggMethod_StandardDeviation parses this
				// text back.
				return (squarediff / variance).ToString();
			}
		}
        public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.Variance; } }
		#endregion
	}
	#endregion

	#region CellAggMethod_StandardDeviation
	/// <summary>
	/// Square root of the variance computed by the base class, reusing its collected values and
	/// divisor rule.
	/// </summary>
	public class CellAggMethod_StandardDeviation : CellAggMethod_Variance
	{
		#region Constructor...
		public CellAggMethod_StandardDeviation(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection, bool isPopulation)
			: base(pageInfo, dataToAgg, variableCollection, isPopulation)
		{}
		#endregion

		#region Public Methods...
        protected override string AggValue
        {
            get
            {
                // The base text is read back with double.TryParse under the current culture,
                // matching how the base formatted it. Example: sample values 2, 4, 6 give variance
                // 4 and a result of 2.
                double res;
                // A variance text that does not parse, or is NaN, gives zero.
                if (double.TryParse(base.AggValue, out res) && !double.IsNaN(res))
                {
                    if (res == 0)
                        return "0";
                    return Math.Sqrt((double)res).ToString();
                }
                return "0";
            }
        }
        public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.StandardDeviation; } }
		#endregion
	}
	#endregion

	#region CellAggMethod_Median
	/// <summary>
	/// Finds the median of values that parse as decimal, keeping them in a sorted value-to-count
	/// map so duplicates cost one entry.
	/// </summary>
	public class CellAggMethod_Median : CellAggMethod
	{
		#region Private Variables...
		private int nElements;
		private SortedDictionary<decimal, int> sortedValues = new SortedDictionary<decimal, int>();
		#endregion

		#region Constructor...
		public CellAggMethod_Median(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection)
			: base(pageInfo, dataToAgg, variableCollection)
		{ }
		#endregion

		#region Public Methods...
		public override void Clear()
		{
			this.sortedValues.Clear();
			this.nElements = 0;
		}
		public override void Aggregate(ICellVariableValueProvider cellVariableDataProvider)
		{
			decimal value;
			if (this.EvaluateAsDecimal(cellVariableDataProvider, out value) == true)
			{
				int occurrences;
				if (this.sortedValues.TryGetValue(value, out occurrences) == true)
					this.sortedValues[value] = occurrences + 1;
				else
					this.sortedValues.Add(value, 1);
				this.nElements += 1;
			}
		}
		#endregion

		#region Properties...
		protected override string AggValue
		{
            get
            {
                if (this.nElements == 0)
                    return "0";

                if (this.nElements == 1)
                    return this.sortedValues.Keys.First().ToString();

                // uneven(n elements)/even(n + 1)
                bool isEven = this.nElements % 2 == 0;
                // Zero-based index of the middle element, or of the upper of the two middles when
                // n is even. Example: n = 5 gives ceil(2.5) - 1 = 2, the third value; n = 4 gives
                // ceil(2) - 1 + 1 = 2, so the values at indexes 1 and 2 are averaged.
                int medianPos = (int)Math.Ceiling(this.nElements / 2.0) - 1;
                if (isEven)
                    medianPos += 1;

                // Expands the counts into a queue in ascending key order and stops once the queue
                // reaches past medianPos, so only the lower part of the data is materialised.
                // Example: {1:2, 5:3} with n = 5 enqueues 1, 1, 5, 5, 5, and index 2 is 5.
                Queue<decimal> sortedData = new Queue<decimal>();
                foreach (KeyValuePair<decimal, int> kvp in this.sortedValues)
                {
                    for (int i = 0; i < kvp.Value; i++)
                        sortedData.Enqueue(kvp.Key);
                    if (sortedData.Count > medianPos)
                        break;
                }

                // For an even count the two middle values are averaged in decimal.
                if (isEven)
                    return ((sortedData.ElementAt(medianPos - 1) + sortedData.ElementAt(medianPos)) / 2m).ToString();
                else
                    return sortedData.ElementAt(medianPos).ToString();
            }
		}
        public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.Median; } }
		#endregion
	}
	#endregion

	#region CellAggMethod_Mode
	/// <summary>
	/// Finds the most frequent first-formula texts, compared as exact strings, and reports all
	/// values tied for the top count.
	/// </summary>
	public class CellAggMethod_Mode : CellAggMethod
	{
		#region Private Variables...
        private Dictionary<string, int> cellValues = new Dictionary<string, int>();
		#endregion

		#region Constructor...
		public CellAggMethod_Mode(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection)
			: base(pageInfo, dataToAgg, variableCollection)
		{ }
		#endregion

		#region Public Methods...
		public override void Clear()
		{
            this.cellValues.Clear();
		}
		public override void Aggregate(ICellVariableValueProvider cellVariableDataProvider)
		{
            // Null results and failed evaluations are not counted.
            string[] results = this.Evaluate(cellVariableDataProvider);
            string result = results == null ? null : results[0];
            if (result != null)
            {
                int occurrences;
                if (this.cellValues.TryGetValue(result, out occurrences) == true)
                    this.cellValues[result] = occurrences + 1;
                else
                    this.cellValues.Add(result, 1);
            }
		}
		#endregion

		#region Properties...
		protected override string AggValue
		{
			get 
			{
				// Keeps only the keys with the highest count seen so far, and a higher count
				// clears the earlier ones. An empty group yields "[]".
				int maxOccurrences = 0;
                // SortedSet orders tied values with the default string comparer, so the output
                // does not depend on dictionary enumeration order.
                SortedSet<string> sortedCellValues = new SortedSet<string>();
                foreach (KeyValuePair<string, int> kvp in this.cellValues)
				{
					int currOccurrences = kvp.Value;
					if (currOccurrences > maxOccurrences)
					{
						sortedCellValues.Clear();
						sortedCellValues.Add(kvp.Key);
						maxOccurrences = currOccurrences;
					}
					else if(currOccurrences == maxOccurrences)
					{
                        sortedCellValues.Add(kvp.Key);
					}
				}

                StringBuilder sb = new StringBuilder();
                bool firstRun = true;
                foreach (string value in sortedCellValues)
                {
                    if (firstRun)
                        firstRun = false;
                    else
                        sb.Append(", ");
                    sb.Append(value.ToString());
                }

                // Example: counts a:2, b:2, c:1 give "[a, b]".
                return "[" + sb.ToString() + "]";
			}
		}
		public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.Mode; } }  
		#endregion
	}
	#endregion

    #region CellAggMethod_UDF
    /// <summary>
    /// Feeds each row's parsed formula results to a user-defined aggregate and asks it for the
    /// result text. Construction and Clear both obtain a fresh compiler or method object; errors
    /// are stored and turned into a message when the value is read.
    /// </summary>
    public class CellAggMethod_UDF : CellAggMethod
    {
        #region Private Variables...
        private PageInfo pageInfo;
        private CompilerBase compiler;
        private MethodObject method;
        private UdfFunction function;
        /// <summary>
        /// Separate from the base class's private exception field; it records setup and aggregation
        /// errors of the user function.
        /// </summary>
        private Exception exception;
        #endregion

        #region Constructor...
        public CellAggMethod_UDF(PageInfo pageInfo, string[] dataToAgg, CellVariableCollection variableCollection, UdfFunction function)
            : base(pageInfo, dataToAgg, variableCollection)
        {
            this.pageInfo = pageInfo;
            this.function = function;
            try
            {
                // IsInvoke selects a method object looked up by ConnStr. Otherwise the program
                // code, after passing through the page parameters' SetValues, is compiled with the
                // function's references and namespaces.
                if (this.function.IsInvoke == true)
                    this.method = MethodObject.GetMethod(pageInfo, this.function.ConnStr);
                else
                    this.compiler = CompilerBase.GetCompiler(pageInfo, this.function.Language, this.pageInfo.SetupData.Parameters.SetValues(this.function.ProgramCode, true), function.IsCustomAggregate, this.function.References.ToArray(), this.function.Namespaces.ToArray(), false);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
        }
        #endregion

        #region Public Methods...
        public override void Clear()
        {
            // function is still null when the base constructor calls Clear; the constructor body
            // then does the setup itself.
            if (function == null)
                return;
            try
            {
                // Rebuilding here gives each new group a new compiler or method object.
                if (this.function.IsInvoke == true)
                    this.method = MethodObject.GetMethod(pageInfo, this.function.ConnStr);
                else
                    this.compiler = CompilerBase.GetCompiler(pageInfo, this.function.Language, this.pageInfo.SetupData.Parameters.SetValues(this.function.ProgramCode, true), function.IsCustomAggregate, this.function.References.ToArray(), this.function.Namespaces.ToArray(), false);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
        }
        public override void Aggregate(ICellVariableValueProvider cellVariableDataProvider)
        {
            // Once an error is stored, rows are ignored so the first error is the one reported.
            if (exception != null) return;

            try
            {
                // Every formula result is passed, parsed to decimal, DateTime or string, not just
                // the first.
                object[] results = this.EvaluateAndTryParse(cellVariableDataProvider);
                compiler.Aggregate(results);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
        }
        #endregion

        #region Properties...
        protected override string AggValue
        {
            get
            {
				object retVal = null;
                try
                {
                    if (exception != null)
                    {
                        // An exception whose type is named WrAggregationException has its message
                        // shown as the result. Any other error is logged with the function name
                        // and replaced by the localized CustomFunctionGenericError text.
                        if (exception.GetType().Name == "WrAggregationException")
                            return exception.Message;
                        Log.GetLogger("Lanvalin Logger").InfoFormat("Error thrown when calculating custom aggregate function '{0}': '{1}'", function.Name, exception);
                        return pageInfo.LanguageDict.GetInfo("CustomFunctionGenericError", false).Html;
                    }
                    else
                    {
                        // Evaluate is called with no arguments to read the aggregate's current
                        // result.
                        retVal = compiler.Evaluate(new object[0], true);
                        // Matched by name: Mono has no Microsoft.JScript (see FromJScriptDate).
                        if(retVal != null && retVal.GetType().FullName == "Microsoft.JScript.DateObject")
                            retVal = FromJScriptDate(retVal);
                        return retVal.ToString();
                    }
                }
                catch(Exception ex)
                {
                    if (ex.GetType().Name == "WrAggregationException")
                        return ex.Message;
                    Log.GetLogger("Lanvalin Logger").InfoFormat("Error thrown when calculating custom aggregate function '{0}': '{1}'", function.Name, ex);
                    return pageInfo.LanguageDict.GetInfo("CustomFunctionGenericError", false).Html;
                }
            }
        }
        public override CellAggFunction.AggMethod AggMethodType { get { return CellAggFunction.AggMethod.Unknown; } } 
        #endregion

        /// <summary>
        /// A JScript date as a DateTime; kept apart so the JScript types load only for a JScript result.
        /// </summary>
        private static DateTime FromJScriptDate(object retVal)
        {
            // The JScript number counts milliseconds since the Unix epoch; multiplying by
            // TicksPerMillisecond (10,000) and adding the epoch's ticks gives the DateTime.
            // Example: 1,500 ms becomes 15,000,000 ticks, one and a half seconds after the epoch.
            return new DateTime((long)(Microsoft.JScript.Convert.ToNumber((Microsoft.JScript.DateObject)retVal) * TimeSpan.TicksPerMillisecond) + new DateTime(1970, 1, 1).Ticks);
        }
    }
    #endregion
}
