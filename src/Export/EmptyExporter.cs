/*
 * Produces an export that holds only report metadata. Export renders a MetaData object into the
 * package, adding the report's dynamic filters when filters are given, then stores the package's
 * .meta file as a temp file through cloud storage. Both Process overloads ignore their cells, so
 * no report content is written.
 */
using System;

using QuaneVo.Api.Common;
using QuaneVo.Api.CloudStorage;
using QuaneVo.Api.Reports;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Export;

namespace QuaneVo.Api.Export {
    public class EmptyExporter : IExporter {
        static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        protected PageInfo pageInfo;
        public EmptyExporter(PageInfo pageInfo) {
            this.pageInfo = pageInfo;
        }

        public bool Export(EmptyExportPackage exportPackage,
            ReportExecutionData executionData, ExecuteFilters executeFilters)
        {
            logger.Debug("Writing report to Empty Exporter. This function will write metadata.");

            var metaData = new HtmlExporter.MetaData();
            if (executeFilters != null)
                metaData.DynamicFilters = HtmlExporter.GetDynamicFilters(pageInfo.Report, executeFilters);
            metaData.Render(exportPackage);

            CloudStorageBase.StoreTempFile(pageInfo, exportPackage.metaFn, CloudStoragePathType.None);
            return true;
        }

        public void Process(ExecuteCellCollection cells) { }

        public void Process(ExecuteCellCollection cells, Section section) { }
    }

    public class EmptyExportPackage : BaseExportPackage, IDisposable {

        public string metaFn;

        public EmptyExportPackage(string downloadFn) : base (downloadFn) {
            // The metadata file name is the download name plus '.meta', so report.csv gives
            // report.csv.meta.
            metaFn = DownloadFn + ".meta";
        }

        public override bool Open() {
            return true;
        }

        protected override void DisposePackage() {
        }

        public void Dispose() { }
    }
}
