/*
 * Bundles a computed height, a line height and a line count as three public integers set by the
 * constructor.
 */
namespace QuaneVo.Api.Reports
{
    public class CalculatedHeightData
    {
        public int height;
        public int lineHeight;
        public int lineCnt;

        public CalculatedHeightData(int height, int lineHeight, int lineCnt)
        {
            this.height = height;
            this.lineHeight = lineHeight;
            this.lineCnt = lineCnt;
        }
    }
}
