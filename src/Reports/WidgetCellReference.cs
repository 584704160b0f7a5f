/*
 * Gathers the values a widget takes from the report cells it draws data from, and hands them back
 * when the widget is drawn. During the save pass each WidgetCellReference snapshots its cell's
 * formula inputs into currentValues on each occurrence, and moves the finished batch onto a queue
 * once the right section is reached. During the read pass it drops the front batch each time a new
 * widget instance is reached, and GetValues evaluates the formula against every snapshot in the
 * front batch. References of one widget pad or trim their snapshot counts to match each other. The
 * builder creates one reference per data cell of each widget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Charts;

namespace QuaneVo.Api.Reports
{
    public class WidgetCellReference : CellVariable
    {
        /// <summary>
        /// cell is the referenced data cell and widgetCell the cell holding the widget; the two
        /// sections below are those containing each of them.
        /// </summary>
        private Cell cell;
        private Cell widgetCell;
        private ISet<WidgetCellReference> toRefs = new HashSet<WidgetCellReference>();
        private Section toReferenceSection;
        private Section widgetSection;

        /// <summary>
        /// Each queue entry is one finished batch, one per widget instance; linkedValues is kept
        /// parallel, since SaveValues and NextSavedValue always enqueue and dequeue both together.
        /// </summary>
        private Queue<List<WidgetCellReferenceValueProvider>> values = new Queue<List<WidgetCellReferenceValueProvider>>();
        /// <summary>
        /// Strings GetValues produced for the front batch; set to null whenever the batch changes
        /// so the next call evaluates again.
        /// </summary>
        private List<string> cacheValue;
        private List<WidgetCellReferenceValueProvider> currentValues = new List<WidgetCellReferenceValueProvider>();
        private Queue<List<string>> linkedValues = new Queue<List<string>>();
        private List<string> currentLinkedValues = new List<string>();

        private int sectionIndex;
        private string sectionPrepend;
        /// <summary>
        /// Mark the first visit to the relevant section, so that visit neither advances nor pushes
        /// a batch where a later one would.
        /// </summary>
        private bool seenSectionRead, seenSectionSave;
        /// <summary>
        /// Order of this reference among its widget's sibling references; stays -1 until its first
        /// snapshot.
        /// </summary>
        public int ExecutionPos = -1;
        private bool isPrimed;
        /// <summary>
        /// Snapshots in the current batch; reset to 0 when a new batch starts and compared with
        /// siblings to keep counts aligned.
        /// </summary>
        public int NumberOfTimesSaved;

        public WidgetCellReference(PageInfo pageInfo, Cell cell, string token, Cell widgetCell)
            : base(pageInfo, cell.RefString, token)
        {
            this.cell = cell;
            this.widgetCell = widgetCell;

            // The section lookup by row supplies index and prefix; the scan below finds the
            // containing sections by cell membership and stops once both are found, leaving a
            // field null if no section holds that cell.
            var section = this.pageInfo.Report.Sections.GetSection(cell.Row);
            this.sectionIndex = section.SectionIdx;
            this.sectionPrepend = section.SectionPrepend;

            foreach (var s in this.pageInfo.Report.Sections)
            {
                if (s.Cells.Contains(cell))
                {
                    this.toReferenceSection = s;
                }

                if (s.Cells.Contains(widgetCell))
                {
                    this.widgetSection = s;
                }

                if (this.toReferenceSection != null && this.widgetSection != null)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// A new list on each read, holding every variable of the widget cell except this one; each
        /// entry is cast, so the widget's variable list must contain only WidgetCellReference
        /// objects.
        /// </summary>
        private List<WidgetCellReference> OtherWidgetCellReferences
        {
            get
            {
                var otherRefs = new List<WidgetCellReference>();
                foreach (var variable in this.widgetCell.WidgetVariables.Variables)
                {
                    if (variable != this)
                    {
                        otherRefs.Add((WidgetCellReference)variable);
                    }
                }

                return otherRefs;
            }
        }

        public WidgetCellReference[] ToRefs => this.toRefs.ToArray();

        public void AddToRef(WidgetCellReference toRef)
        {
            if (!this.toRefs.Contains(toRef))
            {
                this.toRefs.Add(toRef);
            }
        }
        
        /// <summary>
        /// Snapshots early when the section holds the referenced cell and marks the reference
        /// primed, so the next ProcessSectionForSave for that cell refreshes aggregates instead of
        /// adding a second snapshot.
        /// </summary>
        public void PrimeSectionForSave(Section section, ICellVariableValueProvider cellVariableDataProvider = null)
        {
            foreach (var c in section.Cells)
            {
                if (Name == c.RefString)
                {
                    this.SaveCurrentValue(cellVariableDataProvider);
                    this.cacheValue = null;
                    isPrimed = true;
                }
            }
        }

        public void ProcessSectionForSave(
            Section section,
            ICellVariableValueProvider cellVariableDataProvider = null,
            bool saveCurrentWidgetValue = true)
        {
            foreach (var c in section.Cells)
            {
                if (Name == c.RefString)
                {
                    // A primed reference already has its snapshot; only its aggregate tokens are
                    // overwritten in the last one, and the flag is cleared.
                    if (isPrimed)
                    {
                        if (c.Formula != null && cellVariableDataProvider != null)
                        {
                            var variableProvider = currentValues.Last();
                            foreach (var variable in c.Formula.VariableCollection.Variables)
                            {
                                if (variable is CellAggFunction)
                                {
                                    //CellAggFunction are added before SaveCurrentValue is called, this updates the value to the latest
                                    variableProvider.SetReferenceValue(variable.Token,
                                        variable.GetValue(cellVariableDataProvider));
                                }
                            }
                        }

                        isPrimed = false;
                    }
                    else if (saveCurrentWidgetValue)
                    {
                        SaveCurrentValue(cellVariableDataProvider);
                    }

                    this.cacheValue = null;
                }
            }

            // For header and footer cases the batch is never pushed here; ProcessSectionForRead
            // pushes the pending currentValues.
            if (this.widgetSection.IsReportHeader || this.toReferenceSection.IsReportHeader ||
                this.widgetSection.IsReportFooter || this.toReferenceSection.IsReportFooter)
            {
                return; //These sections should only ever contain one instance of a widget
            }

            // Same section or same group break: the batch is pushed each time the referenced
            // cell's own section is processed.
            if (this.toReferenceSection == this.widgetSection ||
                this.toReferenceSection.GroupBreakName == this.widgetSection.GroupBreakName)
            {
                if (!ReferenceEquals(section, this.toReferenceSection))
                {
                    return; //The widget will save we need to wait till we are in the correct section to save
                }

                this.SaveValues();
            }
            else if (ReportSectionCollection.OuterSection(pageInfo, this.toReferenceSection, this.widgetSection) ==
                     this.toReferenceSection)
            {
                if (!ReferenceEquals(section, this.toReferenceSection))
                {
                    return; //The widget will save we need to wait till we are in the correct section to save
                }

                this.SaveValues();
            }
            else if (ReportSectionCollection.OuterSection(pageInfo, this.toReferenceSection, this.widgetSection) ==
                     this.widgetSection)
            {
                if (!ReferenceEquals(section, this.widgetSection))
                {
                    return; //The widget will save we need to wait till we are in the correct section to save
                }

                // Footer groups follow their data, so each visit pushes. A header group precedes
                // its data, so the first visit is skipped and each later one pushes the batch
                // gathered since the previous header; the final batch is pushed by
                // ProcessSectionForRead.
                if (this.widgetSection.IsFooterGroup ||
                    (this.widgetSection.IsHeaderGroup && this.seenSectionSave))
                {
                    SaveValues();
                }

                this.seenSectionSave = true;
            }
            else if (ReferenceEquals(section, this.widgetSection))
            {
                this.SaveValues();
            }
        }

        /// <summary>
        /// Fresh lists are created instead of clearing, because the queued entries are the same
        /// list objects.
        /// </summary>
        private void SaveValues()
        {
            this.values.Enqueue(this.currentValues);
            this.linkedValues.Enqueue(this.currentLinkedValues);
            this.currentValues = new List<WidgetCellReferenceValueProvider>();
            this.currentLinkedValues = new List<string>();
        }

        /// <summary>
        /// Walks siblings in list order, moving past each position already taken: siblings at 0
        /// then 1 give 2; siblings still at -1 are ignored, giving 0.
        /// </summary>
        private int GetExecutionPos()
        {
            int pos = 0;
            foreach (var c in this.OtherWidgetCellReferences)
            {
                if (c.ExecutionPos == pos)
                {
                    pos++;
                }
            }

            return pos;
        }

        public void SaveCurrentValue(ICellVariableValueProvider cellVariableDataProvider)
        {
            // Static cells never snapshot; GetValues uses their text instead.
            if (this.cell.IsStaticField)
            {
                return;
            }

            if (this.currentValues.Count == 0)
            {
                this.NumberOfTimesSaved = 0;
            }

            if (this.ExecutionPos == -1)
            {
                this.ExecutionPos = GetExecutionPos();
            }

            // Without a formula or provider an empty snapshot is stored, which answers "" or null
            // for every token.
            if (this.cell.Formula != null && cellVariableDataProvider != null)
            {
                this.currentValues.Add(new WidgetCellReferenceValueProvider(this.cell.Formula.VariableCollection,
                    cellVariableDataProvider));
            }
            else
            {
                this.currentValues.Add(new WidgetCellReferenceValueProvider());
            }

            // The linked-report value is taken at the same moment so its list lines up with
            // currentValues.
            if (this.widgetCell.LinkedReportVariable != null)
            {
                this.currentLinkedValues.Add(
                    this.widgetCell.LinkedReportVariable.GetValue(cellVariableDataProvider));
            }

            // Runs after the new snapshot is added but before NumberOfTimesSaved is increased, so
            // the count there is one lower than the list length.
            this.NormalizeWidgetCellReferenceValueCounts(cellVariableDataProvider);

            this.NumberOfTimesSaved++;
        }

        private void NormalizeWidgetCellReferenceValueCounts(ICellVariableValueProvider cellVariableDataProvider)
        {
            this.TakeLastValueIfNecessary();
            this.RepeatWidgetVariableValues(cellVariableDataProvider);
        }

        /// <summary>
        /// Applies only to chart widgets without a render error, and only to references other than
        /// the chart's first data cell.
        /// </summary>
        private void TakeLastValueIfNecessary()
        {
            if (this.pageInfo.Report.Widgets.GetById(this.widgetCell.WidgetId).WidgetRenderErrorText != null)
            {
                return;
            }

            if (this.pageInfo.Report.Widgets.GetById(this.widgetCell.WidgetId) is FusionChart)
            {
                if (this.DoesVariableRepresentDataValues(this))
                {
                    return;
                }

                // Finds the sibling that supplies the chart's data row; the trimming below assumes
                // one exists.
                Section otherToRef = null;
                foreach (var c in this.OtherWidgetCellReferences)
                {
                    if (this.DoesVariableRepresentDataValues(c))
                    {
                        otherToRef = c.toReferenceSection;
                        break;
                    }
                }

                //This block of code only applies to a dcjoin with two groups. Since there is no where in
                //the web api to provide more than two groups to a dcjoin
                if (otherToRef.GroupBreakEntityName != null &&
                    ReportSectionCollection.OuterSection(pageInfo, this.toReferenceSection, otherToRef)
                        .Equals(otherToRef))
                {
                    foreach (var c in this.OtherWidgetCellReferences)
                    {
                        // When this reference has more snapshots than some sibling, the
                        // second-to-last snapshot is removed so the newest takes its place; e.g.
                        // count 3 against a sibling's 2 keeps snapshots 0 and 2 and sets the count
                        // to 2.
                        if (this.NumberOfTimesSaved > c.NumberOfTimesSaved)
                        {
                            //remove the previous value
                            this.currentValues.RemoveAt(this.currentValues.Count - 2);
                            if (this.widgetCell.LinkedReportVariable != null)
                            {
                                this.currentLinkedValues.RemoveAt(this.currentLinkedValues.Count - 2);
                            }
                            this.NumberOfTimesSaved--;
                            break;
                        }
                    }
                }
            }
        }

        private bool DoesVariableRepresentDataValues(WidgetCellReference variable)
        {
            // Compares with the widget's first data cell id only; a null cell means no match.
            var chartRow = this.pageInfo.Report.Cells.GetCellById(
                this.pageInfo.Report.Widgets.GetById(this.widgetCell.WidgetId).DataCellIds[0]);
            if (chartRow != null && chartRow.RefString == variable.Name)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps counts aligned with siblings that come earlier in execution order.
        /// </summary>
        private void RepeatWidgetVariableValues(ICellVariableValueProvider cellVariableDataProvider)
        {
            foreach (var c in this.OtherWidgetCellReferences)
            {
                if (c.ExecutionPos != -1 && this.ExecutionPos > c.ExecutionPos)
                {
                    // Equal counts mean this reference just gained a snapshot the earlier sibling
                    // lacks, so the sibling takes one too, except the chart's data-row sibling.
                    if (this.NumberOfTimesSaved == c.NumberOfTimesSaved)
                    {
                        if (!(this.pageInfo.Report.Widgets.GetById(this.widgetCell.WidgetId) is FusionChart) ||
                            !this.DoesVariableRepresentDataValues(c))
                        {
                            c.SaveCurrentValue(cellVariableDataProvider);
                        }
                    }
                    else
                    {
                        if (this.pageInfo.Report.Widgets.GetById(this.widgetCell.WidgetId) is FusionChart)
                        {
                            if (((Chart)this.pageInfo.Report.Widgets.GetById(this.widgetCell.WidgetId)).ErrorText !=
                                null)
                            {
                                continue; //If there is an error message no need to duplicate values since error messages are always static
                            }

                            if (this.DoesVariableRepresentDataValues(this))
                            {
                                continue;
                            }
                        }

                        // Repeats the last snapshot until one short of the sibling, because the
                        // increment after normalizing adds one more: count 1 against 4 adds two
                        // copies, then becomes 4.
                        while (this.NumberOfTimesSaved < c.NumberOfTimesSaved - 1)
                        {
                            this.currentValues.Add(this.currentValues.Last());
                            if (this.widgetCell.LinkedReportVariable != null)
                            {
                                this.currentLinkedValues.Add(this.currentLinkedValues.Last());
                            }

                            this.NumberOfTimesSaved++;
                        }
                    }
                }
            }
        }

        public void ClearCache()
        {
            cacheValue = null;
        }

        /// <summary>
        /// Counts only pushed batches, not the one still in currentValues.
        /// </summary>
        public int NumValues => this.values.Count;

        public void ProcessSectionForRead(Section section)
        {
            // Moves any batch still pending from the save pass onto the queue before reading.
            if (this.currentValues.Count > 0)
            {
                //If the values have not been pushed, due to a later or previous sibling of a parent group we need to do that now
                this.SaveValues();
            }

            if (this.widgetSection.IsReportHeader || this.toReferenceSection.IsReportHeader ||
                this.widgetSection.IsReportFooter || this.toReferenceSection.IsReportFooter)
            {
                return; //These sections should only ever contain one instance of a widget
            }

            if (this.toReferenceSection == this.widgetSection)
            {
                if (!ReferenceEquals(section, this.toReferenceSection))
                {
                    return; //The widget will read we need to wait till we are in the correct section to read
                }

                if (this.seenSectionRead)
                {
                    NextSavedValue();
                }

                this.seenSectionRead = true;
            }
            else if (this.toReferenceSection.GroupBreakName == this.widgetSection.GroupBreakName)
            {
                if (!ReferenceEquals(section, this.toReferenceSection))
                {
                    return; //The widget will read we need to wait till we are in the correct section to read
                }

                // Footer groups advance on every visit including the first; header groups advance
                // only from the second visit on.
                if (this.toReferenceSection.IsFooterGroup || this.seenSectionRead)
                {
                    NextSavedValue();
                }

                this.seenSectionRead = true;
            }
            else if (ReportSectionCollection.OuterSection(pageInfo, this.toReferenceSection, this.widgetSection) ==
                     this.toReferenceSection)
            {
                if (!ReferenceEquals(section, this.toReferenceSection))
                {
                    return; //The widget will read we need to wait till we are in the correct section to read
                }

                if (this.toReferenceSection.IsFooterGroup || this.seenSectionRead)
                {
                    NextSavedValue();
                }

                this.seenSectionRead = true;
            }
            else if (ReportSectionCollection.OuterSection(pageInfo, this.toReferenceSection, this.widgetSection) ==
                     this.widgetSection)
            {
                if (!ReferenceEquals(section, this.widgetSection))
                {
                    return; //The widget will read we need to wait till we are in the correct section to read
                }

                if (this.seenSectionRead)
                {
                    NextSavedValue();
                }

                this.seenSectionRead = true;
            }
            else if (ReferenceEquals(section, this.widgetSection))
            {
                // Sections in separate branches: the first visit only sets the flag, each later
                // visit advances.
                if (this.seenSectionRead)
                {
                    NextSavedValue();
                }
                else
                {
                    this.seenSectionRead = true;
                }
            }
        }

        /// <summary>
        /// Dequeuing on an empty queue throws InvalidOperationException.
        /// </summary>
        private void NextSavedValue()
        {
            this.values.Dequeue();
            this.linkedValues.Dequeue();
            this.cacheValue = null;
        }

        /// <summary>
        /// A reference yields one value per snapshot, so the single-value call is refused.
        /// </summary>
        public override string GetValue(ICellVariableValueProvider cellVariableDataProvider, bool convertNullToBlank = true,
            bool allowHiddenColumns = false)
        {
            throw new Exception("This should never be called, use GetValues instead");
        }

        /// <summary>
        /// Returns the front batch's linked values, matching the batch GetValues reads; an empty
        /// queue throws.
        /// </summary>
        public List<string> GetLinkedValues()
        {
            return this.linkedValues.Peek();
        }

        /// <summary>
        /// Result is cached per front batch until NextSavedValue, ClearCache or a new snapshot
        /// resets it.
        /// </summary>
        public List<string> GetValues(ICellVariableValueProvider cellVariableDataProvider,
            bool convertNullToBlank = true)
        {
            var variables = new List<string>();

            if (this.cacheValue == null)
            {
                this.cacheValue = new List<string>();
                // An ExecuteDataTable provider reads the newest pushed batch instead of the front
                // one.
                var queue = cellVariableDataProvider is ExecuteDataTable ? this.values.Last() : this.values.Peek();

                foreach (var variableProvider in queue)
                {
                    if (this.cell.IsStaticField)
                    {
                        variables.Add(this.cell.ExecuteText);
                    }

                    // Throws when the newest batch is empty, checked once per snapshot.
                    if (this.values.Count == 0 || this.values.Last().Count == 0)
                    {
                        throw new Exception("No values to get");
                    }

                    // One string per snapshot: without a formula the cell text repeats, so a batch
                    // of three gives three copies; hyperlink results become JSON prefixed with
                    // "hyperlinkInfo:".
                    if (this.cell.Formula == null)
                    {
                        this.cacheValue.Add(this.cell.Text);
                    }
                    else
                    {
                        var val = this.cell.Formula.Evaluate(variableProvider, convertNullToBlank);
                        if (val is UdfHyperlinkData)
                        {
                            this.cacheValue.Add("hyperlinkInfo:" + Json.Serialize(val, false, Json.Encoding.None));
                        }
                        else
                        {
                            this.cacheValue.Add(val.ToString());
                        }
                    }
                }
            }

            return this.cacheValue;
        }

        /// <summary>
        /// Token-to-string snapshot of a formula's inputs at the moment it was captured.
        /// </summary>
        private class WidgetCellReferenceValueProvider : ICellVariableValueProvider
        {
            private Dictionary<string, string> values = new Dictionary<string, string>();

            public WidgetCellReferenceValueProvider()
            {
                // Default constructor
            }

            public WidgetCellReferenceValueProvider(CellVariableCollection cellVariableCollection,
                ICellVariableValueProvider cellVariableDataProvider)
            {
                foreach (CellVariable variable in cellVariableCollection.Variables)
                {
                    // Data fields and aggregates are evaluated now against the live provider;
                    // other variables store their own token. Add throws if a token occurs twice in
                    // the collection.
                    if (variable is CellDataField || variable is CellAggFunction)
                    {
                        this.values.Add(variable.Token, variable.GetValue(cellVariableDataProvider));
                    }
                    else
                    {
                        this.values.Add(variable.Token, variable.Token);
                    }
                }
            }

            /// <summary>
            /// Unknown tokens give "" or, when convertNullToBlank is false, null.
            /// </summary>
            public string GetValue(CellVariable variable, bool convertNullToBlank = true)
            {
                if (this.values.ContainsKey(variable.Token))
                {
                    return this.values[variable.Token];
                }
                else if (convertNullToBlank)
                {
                    return "";
                }

                return null;

            }

            /// <summary>
            /// Only tokens captured at snapshot time can be overwritten; others are ignored.
            /// </summary>
            public void SetReferenceValue(string token, string value)
            {
                if (this.values.ContainsKey(token))
                {
                    this.values[token] = value;
                }
            }
        }
    }

    public class WidgetCellReferenceCollectionBuilder : CellVariableCollectionBuilder
    {
        /// <summary>
        /// Maps a widget cell's RefString to the reference representing that widget cell, so later
        /// data cells pointing at it reuse one object.
        /// </summary>
        IDictionary<string, CellVariable> fromDict = new Dictionary<string, CellVariable>();

        public WidgetCellReferenceCollectionBuilder(PageInfo pageInfo) : base(pageInfo, "wtok!:")
        {
        }

        protected override bool CheckForCellFormulaFlag => false;

        /// <summary>
        /// Returns the text unchanged and works only by side effects; cell must be non-null, and a
        /// WidgetId of -1 means the cell holds no widget.
        /// </summary>
        public override string AddVariablesFromText(string text, Cell cell = null)
        {
            if (cell.WidgetId == -1)
                return text;

            IList<Cell> cells = GetReferencedCells(cell);

            CellVariable from = null;
            // Prefers an existing variable with the widget cell's name, then the dictionary, and
            // only then creates a reference whose data cell and widget cell are both this cell.
            CellVariable firstByName = GetFirstByName(cell.RefString);
            from = firstByName;
            if (firstByName == null && !fromDict.TryGetValue(cell.RefString, out from))
            {
                from = new WidgetCellReference(pageInfo, cell, UniqueToken, cell);
                fromDict.Add(cell.RefString, from);
            }

            foreach (var referencedCellCell in cells)
            {
                CellVariable variable;

                //If the cell that the widget is referencing has already been created use that variable
                if (!fromDict.TryGetValue(referencedCellCell.RefString, out variable))
                {
                    variable = new WidgetCellReference(pageInfo, referencedCellCell, UniqueToken, cell);
                }

                Add(variable);

                // Every reference is added to the builder and to the widget cell's own collection,
                // created on first use, and recorded as a target of the widget's reference.
                if (cell.WidgetVariables == null)
                {
                    cell.WidgetVariables = new CellVariableCollection(this.pageInfo);
                }

                cell.WidgetVariables.Add((WidgetCellReference)variable);

                ((WidgetCellReference)from).AddToRef((WidgetCellReference)variable);
            }

            return text;
        }

        public override void FinalizeCollection()
        {
            // The dictionary is released, so AddVariablesFromText must not run after this.
            fromDict = null;
        }

        private IList<Cell> GetReferencedCells(Cell widgetCell)
        {
            var referencedCells = new List<Cell>();

            foreach (var c in this.pageInfo.Report.Widgets.GetById(widgetCell.WidgetId).DataCellIds)
            {
                // Data cell id -1 marks an empty slot and is skipped; other ids keep their order.
                if (c != -1)
                {
                    referencedCells.Add(this.pageInfo.Report.Cells.GetCellById(c));
                }
            }

            return referencedCells;
        }
    }
}
