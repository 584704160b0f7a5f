/*
 * Per-page extension points: GetCustomValues runs from the base constructor, before any derived
 * constructor body, and SqlWhereClause returns extra filter SQL, which is null by default.
 */
using System;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Custom
{
    public class CustomHooks
    {
        protected PageInfo pageInfo;

        public CustomHooks(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
            GetCustomValues();
        }

        protected virtual void GetCustomValues() { }

        public virtual string SqlWhereClause(ExecuteDataBuilderData data)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds two date fields, but its GetCustomValues override sets neither of them.
    /// </summary>
    public class Custom_CS_WR : CustomHooks
    {
        public DateTime asOfDate;
        public DateTime unavailableEffectiveDate;

        public Custom_CS_WR(PageInfo pageInfo) : base(pageInfo) {}

        protected override void GetCustomValues()
        {
        }
    }
}
