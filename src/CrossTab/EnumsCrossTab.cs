namespace QuaneVo.Api.CrossTab
{
    /// <summary>
    /// A design to describe a presentational style for a given cross tab report.
    /// </summary>
    interface ICrossTabPresentationStyle
    {
        /// <summary>
        /// Update the defined variable provider for this object.
        /// </summary>
        /// <param name="keys">Variables to update</param>
        /// <param name="values">values they should receive</param>
        void UpdateVariableProvider(string[] keys, string[] values);

        /// <summary>
        /// Set the label cell
        /// </summary>
        /// <param name="cell">Nested cell object</param>
        /// <param name="header">Header object</param>
        void SetLabelCell(Reports.Cell cell,
                          Reports.ReportCrossTabHeader header);

        /// <summary>
        /// Set the label cell and tab information
        /// </summary>
        /// <param name="cell">IN/OUT the cell being changed</param>
        /// <param name="tabulation">IN the tabulation to be associated with the cell</param>
        /// <param name="header">IN the header to be associated with the tab cell</param>
        void SetLabelCell(Reports.Cell cell,
                          Reports.ReportCrossTabTabulation tabulation,
                          Reports.ReportCrossTabHeader header);

        /// <summary>
        /// Enumerate a cell's totals type behaviour
        /// </summary>
        /// <param name="cell">IN/OUT the cell being set</param>
        /// <param name="header">IN the total's header</param>
        /// <param name="value">IN the current value</param>
        /// <returns></returns>
        bool SetTotalCell(Reports.Cell cell,
                          Reports.ReportCrossTabHeader header,
                          string value);

        /// <summary>
        /// Enumerates behaviour for a header cell in cross tab report
        /// </summary>
        /// <param name="cell">IN/OUT the cell being set</param>
        /// <param name="header">IN the header</param>
        /// <returns></returns>
        bool SetHeaderStyle(Reports.Cell cell,
                            Reports.ReportCrossTabHeader header);

        /// <summary>
        /// Enumerate the row height set for a given header.
        /// </summary>
        /// <param name="cell">IN/OUT the cell being set for row height</param>
        /// <param name="header">IN the header use used for height testing</param>
        void SetRowHeight(Reports.Cell cell,
                          Reports.ReportCrossTabHeader header);

        /// <summary>
        /// Enumerate the header row adjustment style
        /// </summary>
        /// <param name="cell">IN/OUT the cell being set for row height adjustment</param>
        /// <param name="header">IN the header use used for height testing</param>
        void SetHeaderRowAdjustmentStyle(Reports.Cell cell,
                                         Reports.ReportCrossTabHeader header);

        /// <summary>
        /// Enumerate the total header row adjustment style
        /// </summary>
        /// <param name="cell">IN/OUT the cell being set for row adjustments of a total</param>
        /// <param name="header">IN the header use used for cell change request</param>
        void SetTotalHeaderRowAdjustmentStyle(Reports.Cell cell,
                                              Reports.ReportCrossTabHeader header);

        /// <summary>
        /// Enumerate the tab style for a given summarized cell.
        /// </summary>
        /// <param name="cell">IN/OUT the cell for adjustments</param>
        /// <param name="tabulation">IN the affected tab</param>
        /// <param name="rowHeader">IN the row this matters to</param>
        /// <param name="colHeader">IN the column this matters to</param>
        /// <param name="isEmpty">IN whether the cell is empty or not</param>
        /// <returns></returns>
        bool SetTabStyle(Reports.Cell cell,
                         Reports.ReportCrossTabTabulation tabulation,
                         Reports.ReportCrossTabHeader rowHeader,
                         Reports.ReportCrossTabHeader colHeader,
                         bool isEmpty);

        /// <summary>
        /// Check whether a cell is supressed
        /// </summary>
        /// <param name="colHeader">IN/OUT the header being affected by the check</param>
        /// <returns></returns>
        bool IsSuppressed(Reports.ReportCrossTabHeader colHeader);

        /// <summary>
        /// Set a header to break onto a new page.
        /// </summary>
        /// <param name="header">IN the header</param>
        /// <returns></returns>
        bool IsHeaderPageBreak(Reports.ReportCrossTabHeader header);

        /// <summary>
        /// Set a total to break onto a new page.
        /// </summary>
        /// <param name="header">IN the header</param>
        /// <returns></returns>
        bool IsTotalPageBreak(Reports.ReportCrossTabHeader header);
    }

    /// <summary>
    /// Gets a cell's value through a variable provider while cross-tab data is processed.
    /// </summary>
    internal interface ICrossTabProcessDataValue
    {
        /// <summary>
        /// The value comes from the provider that is passed in, not from state held by the
        /// implementer.
        /// </summary>
        object GetValue(Reports.ICellVariableValueProvider valueProvider);
    }
}
