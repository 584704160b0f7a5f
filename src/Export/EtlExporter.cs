/*
 * Exports report text lines whose cell values are joined by a fixed multi-character delimiter.
 */
using System.Linq;

using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.ExecuteData;

using QuaneVo.Api.Execute;

namespace QuaneVo.Api.Export {
    public class EtlExporter : TextBaseExporter {

        public EtlExporter(PageInfo pageInfo)
            : base(pageInfo) {
        }

        protected override void AddTextToLine(System.Text.StringBuilder sb, Cell cell, bool includeStyleInfo, int outputColumnNbr) {
            if (outputColumnNbr > 0) {
                // The delimiter goes before every column numbered above zero, so cells A, B, C
                // give A|*{*}*|B|*{*}*|C.
                sb.Append("|*{*}*|");
            }
            sb.Append(cell.Text);
        }

        public static string GetDownloadFn(IExecution execution) {
            return execution.DownloadFn;
        }
    }
}
