/*
 * Enumerations for the direction of a top or bottom filter, drag targets, formatting options and
 * chart update scopes.
 */
using System;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Export;

namespace QuaneVo.Api.ExpressView
{
    /// <summary>
    /// Direction of filter
    /// </summary>
    public enum ExpressViewTopNFilterDirection { Top, Bottom }

	public enum ExpressViewDataDragType
	{
		DetailHeader,
		None,
		GroupHeaderGroupField,
		GroupFooterGroupField,
		ReportFooterGroupField,
		DetailColumn
	}

    public enum ExpressViewFormattingHorizontalAlign 
	{
        /// <summary>
        /// NotSet = -1 places the unset marker before the real values, so Left stays at 0 and the
        /// other members keep their zero-based order; the vertical align, font weight and underline
        /// enums below follow the same pattern.
        /// </summary>
        NotSet = -1,
        Left, 
        Center, 
        Right, 
        Justify
    }

    public enum ExpressViewFormattingVerticalAlign 
	{
        NotSet = -1,
        Top, 
        Middle, 
        Bottom 
    }

    public enum ExpressViewFormattingFontWeight
	{
        NotSet = -1,
        Normal,
        Bold, 
        Italic, 
        BoldItalic 
    }

    public enum ExpressViewFormattingUnderline 
	{
        NotSet = -1,
        None, 
        Single, 
        Double 
    }

    public enum ExpressViewChartUpdateOption { ValuesOnly, LabelsOnly, ValuesAndLabels, None }
}
