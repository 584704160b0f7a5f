/*
 * Holds a chained report's name in a property backed by a private field.
 */
using System.Web;
using QuaneVo.Api.Common;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Composite.Chained
{
    public class ChainedReportApiData
    {
        private string nameField;

        public string Name { get => this.nameField; set => this.nameField = value; }

        public ChainedReportApiData()
        {
        }
    }
}
