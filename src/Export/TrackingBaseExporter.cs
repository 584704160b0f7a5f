using System;
using System.Xml.Serialization;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using NodaTime;

namespace QuaneVo.Api.Export {
    /// <summary>
    /// This class purpose is to serve "MESSY" logic. The childs of this class need
    /// to track of what is going on outside of the Execution Engine. The Tracking Exporter
    /// will track the current section, the current break etc.
    /// </summary>
    public abstract class TrackingBaseExporter : IExporter {

        protected bool groupHeaderPageBreakFired = false;

        // store current group header row
        private int currentGroupHeaderRow = -1;

        // store break and section states
        private BreakType breakType = BreakType.Overflow;
        private BreakType previousBreakType = BreakType.Overflow;
        private bool isCleanPageBreak = false;
        private bool sectionChanged = false;
        private bool isSuccessiveGroupHeader = false;
        private Section currentSection = null;
        private Section previousSection = null;
        private bool cancelNextPageBreak = false;

        public abstract void Process(ExecuteCellCollection cells);
        public abstract void Process(ExecuteCellCollection cells, Section section);

        /// <summary>
        /// BreakState = Pertains to the current status of the page break when dealing with a group header page break
        /// [N/A - only used with group headers, NotInGroupHeader - default state]
        /// [BeforePageBreak - row is still in current group header, then you can display items safe]
        /// [AfterPageBreak - row has been moved to one ore more other group headers, you may need to grab backup items that have been previously stored]
        /// </summary>
        public BreakState GroupHeaderBreakState {
            get {
                // assert the current states of group header, current section, and previous section
                bool inCurGH = HasCurrentSection && currentSection.Type == Section.SectionType.GroupHeader;
                // inPrevGH tests the previous section's type, so it is true
                // when the previous section is a group header.
                bool inPrevGH = HasPreviousSection && previousSection.Type == Section.SectionType.GroupHeader;
                bool curOrPrevGH = inCurGH || inPrevGH;
                if (!curOrPrevGH)
                    return BreakState.NotInGroupHeader;

                // A group header in the previous section takes precedence and reports
                // AfterPageBreak even when the current section is also a header.
                if (HasPreviousSection && previousSection.Type == Section.SectionType.GroupHeader)
                    return BreakState.AfterPageBreak;

                if (HasCurrentSection && currentSection.Type == Section.SectionType.GroupHeader)
                    return BreakState.BeforePageBreak;

                return BreakState.NotInGroupHeader;
            }
        }

        /// <summary>
        /// PageBreakType - the current section's page break state
        /// </summary>
        public BreakType PageBreakType {
            get { return breakType; }
            set {
                // save the previous page break state
                previousBreakType = breakType;
                // set the new page break state
                breakType = value;

                // when crossing the page border, keep track of whether it is a clean break
                isCleanPageBreak =  previousSection == null || currentSection.Type != Section.SectionType.GroupHeader
                                    || currentSection.Type != previousSection.Type;
            }
        }

        /// <summary>
        /// Contains what the page break was previously. Some exporters require the exporter to keep track of the previous page
        /// break state. PageBreakType contains the newest current page break type. You may need to add extra checks to the
        /// logic of the exporter based on the previous page break type.
        /// </summary>
        public BreakType PreviousPageBreakType {
            get { return previousBreakType; }
        }

        /// <summary>
        /// IsCleanGroupHeaderPageBreak - the clean break state recorded when PageBreakType was last set.
        /// </summary>
        public bool IsCleanGroupHeaderPageBreak {
            get { return isCleanPageBreak; }
        }
        /// <summary>
        /// CurrentSection - the current section that is being processed
        /// </summary>
        public Section CurrentSection {
            get { return currentSection; }
            set {
                // save the previous section state, set the current section state
                previousSection = currentSection;
                currentSection = value;

                // determine if the section changed
                sectionChanged = previousSection == null || !previousSection.SectionIdx.Equals(currentSection.SectionIdx);
            }
        }
        public bool HasCurrentSection {
            get { return currentSection != null; }
        }
        public Section PreviousSection {
            get { return previousSection; }
        }
        public bool HasPreviousSection {
            get { return previousSection != null; }
        }

        public bool IsConsecutiveGroupHeader {
            // Two header-group sections in a row count as consecutive, whether or not they are the
            // same section.
            get { return previousSection != null && currentSection != null && previousSection.IsHeaderGroup && currentSection.IsHeaderGroup; }
        }

        /// <summary>
        /// Setter/getter for cancel next page break. This boolean is helpful in determining whether or not the processor should expect
        /// boolean data when a page break overflows to 0. This is a special case only attributed to group header page breaks
        /// where the group header page break has occurred and has a fixed page break size.
        /// </summary>
        public bool CancelNextPageBreak {
            get { return cancelNextPageBreak; }
            set { cancelNextPageBreak = value; }
        }

        /// <summary>
        /// Whether the section has changed or not since the last call
        /// </summary>
        public bool SectionChanged {
            get { return sectionChanged; }
        }

        /// <summary>
        /// Retrieve current group header row.
        /// </summary>
        public int CurrentGroupHeaderRow {
            get { return currentGroupHeaderRow; }
            set { this.currentGroupHeaderRow = value; }
        }

        #region Definitions
        public enum BreakType {
            None,
            Cell,
            Overflow,
            GroupHeader
        }
        public enum BreakState {
            NotInGroupHeader,
            BeforePageBreak,
            AfterPageBreak
        };
        #endregion

    }
}
