/*
 * Adds parameter and filter prompt lists, a DownloadFn string and child error merging to
 * ReportObject for a composite report. Both prompt lists are built on first read, so callers can
 * add to them without a null check. The PageInfo constructor also assigns an Id from
 * Utilities.GetGuid.
 */
using QuaneVo.Api.Common;
using System.Collections.Generic;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Composite
{
    public abstract class CompositeReport : ReportObject
    {
        private List<ParameterPrompt> parameterPromptsField;
        private List<FilterPrompt> filterPromptsField;
        public List<ParameterPrompt> ParameterPrompts
        {
            get
            {
                // A null passed to the setter does not stick: the next read replaces it with a new
                // empty list.
                if ((this.parameterPromptsField == null))
                {
                    this.parameterPromptsField = new List<ParameterPrompt>();
                }
                return this.parameterPromptsField;
            }
            set
            {
                this.parameterPromptsField = value;
            }
        }
        public List<FilterPrompt> FilterPrompts
        {
            get
            {
                if ((this.filterPromptsField == null))
                {
                    this.filterPromptsField = new List<FilterPrompt>();
                }
                return this.filterPromptsField;
            }
            set
            {
                this.filterPromptsField = value;
            }
        }

        public CompositeReport()
        {
            this.Name = "";
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so Name is still set to empty before
        /// PageInfo and Id are assigned.
        /// </summary>
        public CompositeReport(PageInfo pageInfo) : this()
        {
            this.PageInfo = pageInfo;
            this.Id = Utilities.GetGuid();
        }

        public string DownloadFn { get; set; }

        /// <summary>
        /// Appends the errors as given, with no de-duplication. A null list makes AddRange throw.
        /// </summary>
        public void AddValidationErrorsFromChildReports(List<ReportValidationError> errors)
        {
            this.ValidationErrors.AddRange(errors);
        }
    }
}
