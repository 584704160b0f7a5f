/*
 * Common base for export packages that each own one output file named by DownloadFn; subclasses
 * supply Open and DisposePackage, and callers finish with Break, which disposes the package only
 * while ShouldClose is true. ShouldClose starts true and can only be set from outside.
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public abstract class BaseExportPackage
    {
        public string DownloadFn { get; private set; }
        public bool ShouldClose { private get; set; }

        public bool BreakPageOnChained { get; set; }

        /// <summary>
        /// This should not be set to true for HTML or PDF
        /// </summary>
        public bool IncludeBOM { get; set; }

        public BaseExportPackage(string downloadFn)
        {
            this.DownloadFn = downloadFn;
            ShouldClose = true;
            IncludeBOM = false;
        }

        public abstract bool Open();

        public virtual bool OpenResume()
        {
            throw new NotSupportedException();
        }

        public void Break()
        {
            if (ShouldClose)
            {
                DisposePackage();
            }
        }

        protected abstract void DisposePackage();
    }
}
