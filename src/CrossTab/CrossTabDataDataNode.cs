/*
 * Holds one cell of a cross tab as one bucket per tabulation method, in the order of the method
 * list. Process feeds the current record to each bucket whose index has a value processor, and
 * Values reads the buckets' results in that same order. Conditional-formula token pairs gathered
 * from records are kept as a set and handed out as a fresh array.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
    internal class CrossTabDataDataNode
    {
        public CrossTabDataDataNode(List<ReportCrossTabTabulation.TabulationMethod> method)
        {
            buckets = new CrossTabDataDataBucket[method.Count];
            for (int i = 0; i < method.Count; i++)
            {
                buckets[i] = CrossTabDataDataBucket.CreateBucket(method[i]);
            }
        }

        private CrossTabDataDataBucket[] buckets;
        /// <summary>
        /// A set, so the same (token, value) pair stored by many records or tabulations appears
        /// only once.
        /// </summary>
        private HashSet<ValueTuple<string, string>> conditionalFormulaTokens = new HashSet<ValueTuple<string, string>>();

        public void Process(CrossTabProcessDataDefinition dataDef,
            ICellVariableValueProvider cellVariableDataProvider)
        {
            for (int i = 0; i < buckets.Length; i++)
            {
                ICrossTabProcessDataValue processDataValue;

                // An index whose processor is null is skipped, so its bucket keeps whatever it
                // held.
                if ((processDataValue = dataDef.GetDataValueProcessor(i)) != null)
                {
                    buckets[i].Tabulate(processDataValue, cellVariableDataProvider);
                }
            }
        }
        public void StoreConditionalFormulaTokens(ReportCellConditionalCollection conditionals, ICellVariableValueProvider cellVariableDataProvider)
        {
            foreach (CellConditional conditional in conditionals)
            {
                foreach (var tokenizedvalue in conditional.GetTokensAndValues(cellVariableDataProvider))
                {
                    conditionalFormulaTokens.Add(tokenizedvalue);
                }
            }
        }

        public ValueTuple <string, string>[] ConditionalFormulaTokens
        {
            get
            {
                // The copy follows the set's enumeration order, which is not insertion order by
                // contract.
                var tuples = new ValueTuple<string, string>[conditionalFormulaTokens.Count];
                var i = 0;

                foreach (var tuple in conditionalFormulaTokens)
                {
                    tuples[i] = new ValueTuple<string, string>(tuple.Item1, tuple.Item2);
                    i++;
                }

                return tuples;
            }
        }

        public string[] Values
        {
            get
            {
                string[] values = new string[buckets.Length];

                for (int i = 0; i < buckets.Length; i++)
                {
                    values[i] = buckets[i].Value;
                }

                return values;
            }
        }
    }
}
