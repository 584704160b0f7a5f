/*
 * Makes each tabulation take a row only once for each distinct set of its own entity keys within a
 * header bucket. When a tabulation is added, it records the entities its formula reads that are
 * not header entities. For every data row, SetTabulationSwitch builds a key from the header
 * entities' key values, then one key per tabulation from that tabulation's entities. It marks the
 * tabulation live only if that key is new under the header key. GetDataValueProcessor then returns
 * null for tabulations that are not live, so SetTabulationSwitch must run for the row first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	class CrossTabProcessDataDefinitionExecute : CrossTabProcessDataDefinition
	{
		/// <summary>
		/// Entities read by header formulas. Their keys define the header bucket, and they are left
		/// out of the tabulation keys.
		/// </summary>
		private HashSet<Entity> headerEntities;
		private List<List<Entity>> entities = new List<List<Entity>>();
		private List<bool> currentBreak = new List<bool>();
		/// <summary>
		/// Maps each header key to one set per tabulation of the tabulation keys already met under
		/// that header key. It keeps growing for the whole run.
		/// </summary>
		private Dictionary<String, List<HashSet<String>>> seen = new Dictionary<String, List<HashSet<String>>>();

		public CrossTabProcessDataDefinitionExecute(HashSet<Entity> headerEntities)
		{
			this.headerEntities = headerEntities;
		}

		protected override ICrossTabProcessDataValue CreateDataValueProcessor(ReportCrossTabTabulation tabulation)
		{
			HashSet<Entity> entities = new HashSet<Entity>();

			foreach (CellVariable var in tabulation.SourceCell.Formula.VariableCollection.Variables)
			{
				if (var is CellDataField)
				{
					Entity entity = ((CellDataField)var).Entity;

					// Header entities are skipped because the header key already fixes them.
					if (!this.headerEntities.Contains(entity) && !entities.Contains(entity))
					{
						entities.Add(entity);
					}
				}
				else if (!(var is CellParameter))
				{
					// Parameters are allowed and add nothing to the key; any other kind of
					// variable stops processing.
					throw new Exception("Non datafield/parameter variable in CrossTab");
				}
			}

			this.entities.Add(entities.ToList());

			// One break flag per tabulation, kept at the same index as its entity list and its
			// processor.
			currentBreak.Add(false);

			return new CrossTabProcessDataValueExecute(tabulation.SourceCell.Formula);
		}

		public override void SetTabulationSwitch(ICellVariableValueProvider valueProvider)
		{
			ExecuteDataTable valueProviderEdt = valueProvider as ExecuteDataTable;

			if (valueProviderEdt == null)
			{
				throw new Exception("CrossTab processing during phase 2");
			}

			StringBuilder keys = new StringBuilder();

			foreach (Entity entity in this.headerEntities)
			{
				String v = entity.KeyColumns.GetKeyValues(valueProviderEdt);

				// Blank keys add only a separator, so rows whose header keys are all blank share
				// one bucket.
				if (!String.IsNullOrWhiteSpace(v))
					keys.Append(v.Length).Append(':').Append(v);
				keys.Append('|');
			}

			List<HashSet<String>> seenRow;

			// Each value is length-prefixed and separated, so values like "1","12" and "11","2"
			// land in different buckets.
			if (!this.seen.TryGetValue(keys.ToString(), out seenRow))
			{
				seenRow = new List<HashSet<String>>();

				for (int index = 0; index < this.entities.Count; index++)
				{
					seenRow.Add(new HashSet<string>());
				}

				this.seen.Add(keys.ToString(), seenRow);
			}

            // For example, under header key "1:7|", the first row whose tabulation key is "2:42|"
            // sets the flag. A later row with the same pair clears it, so that row is not fed to
            // this tabulation again.
            for (int index = 0; index < this.entities.Count; index++)
            {
                StringBuilder tabKeys = new StringBuilder();

                foreach (Entity entity in this.entities[index])
                {
                    String v = entity.KeyColumns.GetKeyValues(valueProviderEdt);

                    if (!String.IsNullOrWhiteSpace(v))
                        tabKeys.Append(v.Length).Append(':').Append(v);
                    tabKeys.Append('|');
                }

                if (!seenRow[index].Contains(tabKeys.ToString()))
                {
                    this.currentBreak[index] = true;
                    seenRow[index].Add(tabKeys.ToString());
                }
                else
                {
                    this.currentBreak[index] = false;
                }
            }
        }

		public override ICrossTabProcessDataValue GetDataValueProcessor(int tabulationIndex)
		{
			if (this.currentBreak[tabulationIndex])
			{
				return base.GetDataValueProcessor(tabulationIndex);
			}

			return null;
		}
	}
}
